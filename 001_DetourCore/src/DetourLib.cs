using System.Globalization;
using System.Reflection;
using System.Text;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.Misc;

namespace DetourCore
{
    /// <summary>The program's actions, as the UI's buttons and the HTTP /call route reach them.</summary>
    public static class DetourLib
    {
        /// <summary>Takes the locale of the system's UI culture for the message tables and the I18N documents.</summary>
        public static void InitI18N()
        {
            var locale = CultureInfo.CurrentUICulture.Name;
            // each assembly (the plug-ins too) keeps its own message table
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                asm.GetType("DaltaRel.Names")?.GetMethod("SetLocale")?.Invoke(null, [locale]);
            LessokajiWeaverUtilities.Utilities.I18N.Locale = locale;
        }

        static readonly HashSet<LayoutDefinition.Component> capturing = new();
        static int recording;

        /// <summary>The file the latest pose is kept in while recordLastPos is set.</summary>
        public const string LastPosFile = "lastpos.txt";

        /// <summary>Starts each component's capture, and every configured map and odometry, that is not running yet.</summary>
        public static void StartAll()
        {
            foreach (var c in Configuration.conf.layout.components.ToArray())
            {
                var capture = c.GetType().GetMethod("capture", Type.EmptyTypes);
                lock (capturing)
                    if (capture == null || !capturing.Add(c)) continue;
                capture.Invoke(c, null);
            }
            foreach (var p in Configuration.conf.positioning.ToArray())
            {
                var l = p.GetInstance();
                if (!l.started) l.Start();
            }
            foreach (var o in Configuration.conf.odometries.ToArray())
            {
                var od = o.GetInstance();
                if (od is { started: false }) od.Start();
            }
            if (Interlocked.Exchange(ref recording, 1) == 0)
            {
                RestorePose();
                new Thread(RecordPose) { Name = "PoseRecorder", IsBackground = true }.Start();
            }
            Diagnosis.Post(DaltaRel.Names.T1());
        }

        /// <summary>With recordLastPos set, places the cart where the last run left it.</summary>
        static void RestorePose()
        {
            if (!Configuration.conf.recordLastPos || !File.Exists(LastPosFile)) return;
            var v = File.ReadAllText(LastPosFile).Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            Location.lastInitPosFn = LastPosFile;
            SetLocation(Tuple.Create(v[0], v[1], v[2]));
        }

        /// <summary>Writes the latest pose every recordPosInterval ms while recordLastPos is set.</summary>
        static void RecordPose()
        {
            while (true)
            {
                Thread.Sleep(Math.Max(10, Configuration.conf.recordPosInterval));
                if (!Configuration.conf.recordLastPos) continue;
                var pos = CartLocation.latest;
                File.WriteAllText(LastPosFile, FormattableString.Invariant($"{pos.x},{pos.y},{pos.th}"));
            }
        }

        /// <summary>Asks every map to relocalize the cart.</summary>
        public static void Relocalize()
        {
            foreach (var p in Configuration.conf.positioning.ToArray())
                p.GetInstance().Relocalize();
        }

        /// <summary>Places the cart at (x, y, th): the coupler restarts from there and the trackers re-anchor on it.</summary>
        public static void SetLocation(Tuple<float, float, float> loc)
        {
            TightCoupler.Reset(() => CartLocation.latest = new CartLocation { x = loc.Item1, y = loc.Item2, th = loc.Item3, l_step = 0 });
            // raised once the pose is in place, so a tracker re-anchoring on it takes the new pose
            G.IsSettingPosition = true;
            foreach (var ep in Configuration.conf.layout.components.OfType<ExternPosition>())
                ep.SetLocation(loc);
            Diagnosis.Post($"set location to {loc.Item1:0.0},{loc.Item2:0.0},{loc.Item3:0.00}");
        }

        /// <summary>Everything's status as text: pose, components, odometries, maps and the coupler.</summary>
        public static string DumpStat()
        {
            var sb = new StringBuilder();
            var pos = CartLocation.latest;
            sb.AppendLine($"{G.RuntimeVersion}, paused={G.paused}");
            sb.AppendLine($"pos: {pos.x:0.0},{pos.y:0.0},{pos.th:0.00} l_step={pos.l_step}");
            foreach (var c in Configuration.conf.layout.components)
                sb.AppendLine($"component {c.name} ({c.GetType().Name}): {Members(c.status)}");
            foreach (var o in Configuration.conf.odometries)
                sb.AppendLine($"odometry {o.name} ({o.GetType().Name}): {Members(o.GetInstance())}");
            foreach (var p in Configuration.conf.positioning)
                sb.AppendLine($"positioning {p.name} ({p.GetType().Name}): {Members(p.GetInstance())}");
            sb.AppendLine($"coupler: {TightCoupler.computeStat}, discarding={TightCoupler.discarding}");
            return sb.ToString();
        }

        static string Members(object o) => o == null ? "/" : string.Join(", ",
            o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.IsDefined(typeof(StatusMember), true)).Select(f => $"{f.Name}={f.GetValue(o)}")
                .Concat(o.GetType().GetProperties().Where(p => p.IsDefined(typeof(StatusMember), true)).Select(p => $"{p.Name}={p.GetValue(o)}")));
    }
}
