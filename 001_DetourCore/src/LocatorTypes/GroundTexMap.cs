using System.Collections.Concurrent;
using DetourCore.CartDefinition;
using DetourCore.Misc;
using DetourCore.Types;
using DetourCore.UI;

namespace DetourCore.LocatorTypes
{
    /// <summary>A map of ground-texture keyframes (grey floor images at their poses), by id.</summary>
    public class GroundTexMap : Locator
    {
        const int Magic = 0x4D585447; // "GTXM"

        /// <summary>The last registration against the map: template (map keyframe) and compared ids, -1 when none.</summary>
        public class RegistrationTelemetry
        {
            public int templateId = -1, comparedId = -1;
            public float x, y, th, conf;
            public long time;
        }

        public GroundTexMapSettings settings;
        public ConcurrentDictionary<int, GroundTexKeyframe> points = new();
        RegistrationTelemetry telemetry = new();

        [StatusMember(Name = "出图")]
        public bool outOfMap;
        [StatusMember(Name = "连续失败")]
        public int badStreak;
        /// <summary>Milliseconds since the map last registered a keyframe.</summary>
        [StatusMember(Name = "新鲜度")]
        public long freshness;

        public RegistrationTelemetry GetRegistrationTelemetry() => telemetry;

        /// <param name="clearFrames">drop the keyframes already held before loading</param>
        public void load(string filename, bool clearFrames)
        {
            using var br = new BinaryReader(File.OpenRead(filename));
            if (br.ReadInt32() != Magic) throw new InvalidDataException(filename + " is not a ground texture map");
            if (clearFrames) points.Clear();
            for (int n = br.ReadInt32(); n > 0; n--)
            {
                var kf = new GroundTexKeyframe
                {
                    id = br.ReadInt32(), x = br.ReadSingle(), y = br.ReadSingle(), th = br.ReadSingle(),
                    labeledXY = br.ReadBoolean(), labeledTh = br.ReadBoolean(),
                };
                kf.CroppedImage = br.ReadBytes(br.ReadInt32());
                points[kf.id] = kf;
            }
            settings.filename = filename;
            Diagnosis.Post($"{settings.name}: loaded {points.Count} ground keyframes from {filename}");
        }

        public override void Start()
        {
            status = "started";
            started = true;
        }

        public override void Trim()
        {
            foreach (var kf in points.Values.Where(k => k.deletionType == 10).ToArray())
                points.TryRemove(kf.id, out _);
        }

        public override UISelection ExtractSelection(string name)
        {
            if (name.StartsWith("H_gtkf_") && int.TryParse(name[7..], out var id) && points.TryGetValue(id, out var kf))
                return new UISelection { frame = kf, map = this };
            return null;
        }
    }
}
