using System.Diagnostics;

namespace DetourCore
{
    /// <summary>
    /// Program-wide state: the stopwatch every timestamp is taken from, the build texts and the
    /// run flags the UI and the sensors share.
    /// </summary>
    public static class G
    {
        public class Watch : Stopwatch
        {
            /// <summary>Milliseconds since the program started.</summary>
            public long TimeStampMillis => ElapsedMilliseconds;
            public long MillisecondsFromStart => ElapsedMilliseconds;
            /// <summary>Milliseconds elapsed since the stopwatch tick count <paramref name="fromTicks"/>.</summary>
            public double intervalMs(long fromTicks) => (ElapsedTicks - fromTicks) * 1000.0 / Frequency;
        }

        public static readonly Watch watch = StartWatch();
        static Watch StartWatch() { var w = new Watch(); w.Start(); return w; }

        public static readonly DateTime StartTime = DateTime.Now;
        public static readonly string CompileInfo = typeof(G).Assembly.GetName().Version + " built " + File.GetLastWriteTime(typeof(G).Assembly.Location).ToString("yyyy-MM-dd HH:mm");
        public static readonly string RuntimeVersion = "DetourCore " + typeof(G).Assembly.GetName().Version + ", .NET " + Environment.Version;

        public static Random rnd = new();
        public static volatile bool paused;
        public static volatile bool need_reboot;
        static int placements;

        /// <summary>
        /// Setting it records that the cart was placed anew (a new pose, or a coupler reset):
        /// every tracker then re-anchors once on CartLocation.latest (see <see cref="Placements"/>).
        /// Reads whether the cart was ever placed.
        /// </summary>
        public static bool IsSettingPosition
        {
            get => Volatile.Read(ref placements) > 0;
            set { if (value) Interlocked.Increment(ref placements); }
        }

        /// <summary>How many times the cart was placed: a tracker re-anchors when this moved on since it last did.</summary>
        public static int Placements => Volatile.Read(ref placements);

        static readonly ThreadLocal<(long tick, Dictionary<string, double> marks)> perf = new(() => (0, new()));

        /// <summary>Marks a named point of the calling thread's pass; the time since the previous mark is kept under that name.</summary>
        public static void At(string name)
        {
            var (tick, marks) = perf.Value;
            var now = watch.ElapsedTicks;
            if (tick != 0) marks[name] = (now - tick) * 1000.0 / Stopwatch.Frequency;
            perf.Value = (now, marks);
        }

        /// <summary>Takes the calling thread's marks (ms each) and starts a new pass.</summary>
        public static Dictionary<string, double> Gather()
        {
            var ret = new Dictionary<string, double>(perf.Value.marks);
            perf.Value = (0, new());
            return ret;
        }
    }
}
