// Stand-in for the outside FundamentalLib library: small shared utilities.
namespace FundamentalLib.Utilities;

/// <summary>A thread-safe list that only grows; enumeration walks a snapshot.</summary>
public class AddOnlyList<T> : IEnumerable<T>
{
    readonly List<T> items = new();

    public void Add(T item) { lock (items) items.Add(item); }

    public int Count { get { lock (items) return items.Count; } }

    public IEnumerator<T> GetEnumerator()
    {
        T[] snap;
        lock (items) snap = items.ToArray();
        return ((IEnumerable<T>)snap).GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class Colors
{
    /// <summary>Little-endian R,G,B,A: byte0 = R ... byte3 = A.</summary>
    public static uint Rgba(byte r, byte g, byte b, byte a) => r | (uint)g << 8 | (uint)b << 16 | (uint)a << 24;
}

public static class ExceptionExtensions
{
    /// <summary>Type, message, the inner-exception chain and the stack trace.</summary>
    public static string FormatEx(this Exception e) => e == null ? "(no exception)" : e.ToString();
}
