// Stand-in for the outside licence library (not available here). It holds no keys and always
// refuses: no licence is ever loaded, and every gated method is blocked at its entry.
using System.Reflection;

namespace CalvanexProtect
{
    public static class License
    {
        public static void LoadDeviceLicense(string license) =>
            throw new UnauthorizedAccessException("licence refused: no licence service is available");
    }
}

namespace LessokajiProtect
{
    /// <summary>Marks a method (or every method of a class) that runs only under a valid licence.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Class)]
    public class LicenseOrBlockAttribute : Attribute
    {
        /// <summary>The check at the gated method's entry: with no licence service, it always refuses.</summary>
        public void OnEntry(MethodBase method) =>
            throw new UnauthorizedAccessException($"{method.DeclaringType?.Name}.{method.Name} blocked: licence refused");
    }

    /// <summary>Names the licensed feature a class belongs to.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FeatureAttribute : Attribute
    {
        public string name;
    }

    /// <summary>The licence level a class needs.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LicenseDetailAttribute : Attribute
    {
        public int powerLevel;
    }
}
