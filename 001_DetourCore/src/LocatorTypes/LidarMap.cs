using System.Collections.Concurrent;
using System.Numerics;
using DetourCore.Misc;
using DetourCore.Types;
using DetourCore.UI;

namespace DetourCore.LocatorTypes
{
    /// <summary>
    /// A 2D lidar map: keyframes by id, plus the regionSz-square cells marked as holding moving
    /// objects (soft blocks) or hard to register in (hard blocks).
    /// </summary>
    public class LidarMap : SLAMMap
    {
        const int Magic = 0x4D4C4432; // "2DLM"

        public LidarMapSettings settings;
        public ConcurrentDictionary<int, LidarKeyframe> frames = new();
        public readonly HashSet<(int, int)> movingRegions = new(), hardRegions = new();

        (int, int) Region(float x, float y) => ((int)MathF.Floor(x / settings.regionSz), (int)MathF.Floor(y / settings.regionSz));

        public bool testMoving(float x, float y) { lock (movingRegions) return movingRegions.Contains(Region(x, y)); }
        public bool testHard(float x, float y) { lock (hardRegions) return hardRegions.Contains(Region(x, y)); }

        public void load(string filename)
        {
            using var br = new BinaryReader(File.OpenRead(filename));
            if (br.ReadInt32() != Magic) throw new InvalidDataException(filename + " is not a 2D lidar map");
            var loaded = new Dictionary<int, LidarKeyframe>();
            for (int n = br.ReadInt32(); n > 0; n--)
            {
                var kf = new LidarKeyframe
                {
                    id = br.ReadInt32(), x = br.ReadSingle(), y = br.ReadSingle(), th = br.ReadSingle(),
                    labeledXY = br.ReadBoolean(), labeledTh = br.ReadBoolean(),
                    lx = br.ReadSingle(), ly = br.ReadSingle(), lth = br.ReadSingle(),
                    pc = new Vector2[br.ReadInt32()],
                };
                for (int i = 0; i < kf.pc.Length; i++) kf.pc[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                kf.ComputeThs();
                loaded[kf.id] = kf;
            }
            ReadRegions(br, movingRegions);
            ReadRegions(br, hardRegions);
            frames = new ConcurrentDictionary<int, LidarKeyframe>(loaded);
            settings.filename = filename;
            Diagnosis.Post($"{settings.name}: loaded {frames.Count} keyframes from {filename}");
            if (started) foreach (var kf in frames.Values) kf.NotifyPropertyChanged();
        }

        static void ReadRegions(BinaryReader br, HashSet<(int, int)> set)
        {
            lock (set)
            {
                set.Clear();
                for (int n = br.ReadInt32(); n > 0; n--) set.Add((br.ReadInt32(), br.ReadInt32()));
            }
        }

        public override void ImmediateCheck(Keyframe a, Keyframe b)
        {
            Diagnosis.Post($"{settings.name}: no registration for {a.id}-{b.id} yet");
        }

        public override void Start()
        {
            if (started) return;
            foreach (var kf in frames.Values) kf.NotifyPropertyChanged();
            status = "started";
            started = true;
        }

        /// <summary>Removes the keyframes marked for deletion (deletionType 10).</summary>
        public override void Trim()
        {
            foreach (var kf in frames.Values.Where(k => k.deletionType == 10).ToArray())
            {
                frames.TryRemove(kf.id, out _);
                LidarKeyframe.map.TryRemove(kf.id, out _);
            }
        }

        public override UISelection ExtractSelection(string name)
        {
            if (name.StartsWith("H_lkf_") && int.TryParse(name[6..], out var id) && frames.TryGetValue(id, out var kf))
                return new UISelection { frame = kf, map = this };
            return null;
        }
    }
}
