// Stand-in for the outside FundamentalLib library: type discovery over the loaded assemblies.
using System.Reflection;

namespace FundamentalLib;

public static class AsmHelper
{
    public static Type[] StaticGetAllTypes() => AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
    {
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        catch { return Type.EmptyTypes; }
    }).ToArray();

    /// <summary>Concrete, non-generic-definition types among types that are assignable to T.</summary>
    public static Type[] Of<T>(Type[] types) =>
        types.Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition).ToArray();
}
