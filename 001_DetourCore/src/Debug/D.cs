using System.Collections.Concurrent;
using DetourCore.Misc;

namespace DetourCore.Debug
{
    /// <summary>Debug output: log lines, toasts (logged, as there is no desktop to show them on) and the named painters.</summary>
    public class D
    {
        public static D inst = new();

        internal readonly ConcurrentDictionary<string, MapPainter> painters = new();

        public MapPainter getPainter(string name) => painters.GetOrAdd(name, n => new RemotePainter(n));

        public static void Log(string msg) => Diagnosis.Post(msg, "debug");

        public static void Toast(string msg) => Diagnosis.Post(msg, "toast");
    }
}
