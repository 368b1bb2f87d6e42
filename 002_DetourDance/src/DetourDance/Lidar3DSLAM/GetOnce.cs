using System;
using System.Collections.Concurrent;

namespace DetourDance.Lidar3DSLAM;

/// <summary>
/// One instance of T per name, made by the first Get of that name and handed to every later one
/// (for objects holding large device buffers, which must not be made twice).
/// </summary>
public static class GetOnce<T> where T : class
{
    static readonly ConcurrentDictionary<string, Lazy<T>> made = new();

    public static T Get(string name, Func<T> create) =>
        made.GetOrAdd(name, _ => new Lazy<T>(create)).Value;
}
