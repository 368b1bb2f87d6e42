/*
 * Accumulates named timing counters. Tic takes a Stopwatch timestamp, and Toc charges the elapsed
 * ticks and an item count to that name's record, created on first use. Measure wraps the pair in a
 * disposable, so a using block times its body.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace DetourCore.Misc
{
    /// <summary>Named performance counters: calls, items handled, total and slowest stopwatch ticks.</summary>
    public static class PerfInspect
    {
        public class Record
        {
            /// <summary>
            /// ticks and maxTicks are Stopwatch ticks; divide by Stopwatch.Frequency for seconds.
            /// </summary>
            public long calls, items, ticks, maxTicks;
        }

        static readonly ConcurrentDictionary<string, Record> records = new();

        public static long Tic() => Stopwatch.GetTimestamp();

        public static void Toc(string name, long tic, long items = 0)
        {
            long dt = Stopwatch.GetTimestamp() - tic;
            var r = Of(name);
            // Locking the record keeps concurrent Toc calls on one name from losing counts, while
            // different names never contend.
            lock (r)
            {
                r.calls++;
                r.items += items;
                r.ticks += dt;
                if (dt > r.maxTicks) r.maxTicks = dt;
            }
        }

        public static IDisposable Measure(string name) => new Scope(name, Tic());

        public static Record Of(string name) => records.GetOrAdd(name, _ => new Record());

        sealed class Scope(string name, long tic) : IDisposable
        {
            public void Dispose() => Toc(name, tic);
        }
    }
}
