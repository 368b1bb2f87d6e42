namespace DetourCore.Misc
{
    /// <summary>
    /// The program's diagnosis log: every entry is printed, kept as <see cref="latest"/> and handed
    /// to <see cref="MessagePosted"/> listeners (the HTTP log buffer among them).
    /// </summary>
    public static class Diagnosis
    {
        public class DiagnosisEntry
        {
            public DateTime time;
            public string tag;
            public string content;
        }

        public static DiagnosisEntry latest;
        public static event Action<DiagnosisEntry> MessagePosted;

        public static void Post(string msg, string tag = "")
        {
            var d = new DiagnosisEntry { time = DateTime.Now, tag = tag, content = msg };
            latest = d;
            Console.WriteLine($"{d.time:HH:mm:ss.fff} [{tag}] {msg}");
            MessagePosted?.Invoke(d);
        }

        /// <summary>A post that must not go unnoticed: also written to stderr.</summary>
        public static void Critical(string msg, string tag = "")
        {
            Console.Error.WriteLine($"CRITICAL [{tag}] {msg}");
            Post(msg, tag);
        }
    }
}
