using System.Collections.Concurrent;
using System.Numerics;
using DetourCore.CartDefinition;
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
        /// <summary>Registered keyframe pairs, the edges the graph optimizer relaxes the map over.</summary>
        public RegPairContainer pairs = new();
        /// <summary>The keyframe pairs registered so far, so a pair is registered once.</summary>
        public RegPairCollider registered = new();

        /// <summary>Mapping (mode 0) and dynamic (mode 3) maps take the odometry's keyframes.</summary>
        public bool TakesUpdates => settings.mode == 0 || settings.mode == 3;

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
            pairs.Clear();
            registered.Clear();
            for (int n = br.BaseStream.Position < br.BaseStream.Length ? br.ReadInt32() : 0; n > 0; n--)
            {
                var (t, c) = (br.ReadInt32(), br.ReadInt32());
                var pair = new RegPair { dx = br.ReadSingle(), dy = br.ReadSingle(), dth = br.ReadSingle(), score = br.ReadSingle(), stable = br.ReadBoolean() };
                if (loaded.TryGetValue(t, out var template) && loaded.TryGetValue(c, out var compared))
                {
                    (pair.template, pair.compared) = (template, compared);
                    Connect(pair);
                }
            }
            frames = new ConcurrentDictionary<int, LidarKeyframe>(loaded);
            settings.filename = filename;
            Diagnosis.Post($"{settings.name}: loaded {frames.Count} keyframes from {filename}");
            if (started) foreach (var kf in frames.Values) kf.NotifyPropertyChanged();
        }

        /// <summary>Writes the keyframes, the marked regions and the pairs in the form load reads.</summary>
        public void save(string filename)
        {
            using (var bw = new BinaryWriter(File.Create(filename)))
            {
                bw.Write(Magic);
                var kfs = frames.Values.ToArray();
                bw.Write(kfs.Length);
                foreach (var kf in kfs)
                {
                    bw.Write(kf.id); bw.Write(kf.x); bw.Write(kf.y); bw.Write(kf.th);
                    bw.Write(kf.labeledXY); bw.Write(kf.labeledTh); bw.Write(kf.lx); bw.Write(kf.ly); bw.Write(kf.lth);
                    bw.Write(kf.pc.Length);
                    foreach (var p in kf.pc) { bw.Write(p.X); bw.Write(p.Y); }
                }
                foreach (var set in new[] { movingRegions, hardRegions })
                    lock (set)
                    {
                        bw.Write(set.Count);
                        foreach (var (x, y) in set) { bw.Write(x); bw.Write(y); }
                    }
                var ps = pairs.Dump();
                bw.Write(ps.Length);
                foreach (var p in ps)
                {
                    bw.Write(p.template.id); bw.Write(p.compared.id);
                    bw.Write(p.dx); bw.Write(p.dy); bw.Write(p.dth); bw.Write(p.score); bw.Write(p.stable);
                }
            }
            settings.filename = filename;
            Diagnosis.Post($"{settings.name}: saved {frames.Count} keyframes to {filename}");
        }

        /// <summary>The latest keyframe the odometry handed over, and its lidar.</summary>
        (LidarKeyframe kf, LayoutDefinition.Component source) latest;

        protected override void RelocalizeNow()
        {
            var (kf, source) = latest;
            if (kf != null) Task.Run(() => Localize(kf, source));
        }

        /// <summary>
        /// Takes a keyframe of the lidar odometry of <paramref name="source"/>: outside mapping
        /// (mode 0), or when asked to relocalize, the map places it and the cart; mapping and
        /// dynamic maps also add it.
        /// </summary>
        public void Take(LidarKeyframe kf, LidarKeyframe prev, Tuple<float, float, float> fromPrev, LayoutDefinition.Component source)
        {
            latest = (kf, source);
            if (settings.mode != 0 || relocalizing) Localize(kf, source);
            if (TakesUpdates) CommitFrame(kf, prev, fromPrev);
        }

        /// <summary>
        /// Registers a keyframe against the nearest map keyframes within frame_distant (after
        /// Relocalize: against every map keyframe, from eight headings); the best registration
        /// scoring ScoreThres or more moves the keyframe onto the map and commits the cart's pose.
        /// </summary>
        public bool Localize(LidarKeyframe kf, LayoutDefinition.Component source)
        {
            bool reloc = relocalizing;
            var cands = reloc ? frames.Values.ToArray()
                : frames.Values.Where(f => f != kf && LessMath.dist(f.x, f.y, kf.x, kf.y) < settings.frame_distant)
                    .OrderBy(f => LessMath.dist(f.x, f.y, kf.x, kf.y)).Take(settings.immediateNeighborMatch).ToArray();
            Algorithms.Reg2DPosScore best = null;
            LidarKeyframe on = null;
            foreach (var t in cands)
                foreach (var pd in reloc ? Enumerable.Range(0, 8).Select(i => Tuple.Create(0f, 0f, i * 45f - 180)) : [LessMath.SolveTransform2D(t.Get2dP, kf.Get2dP)])
                {
                    var r = Algorithms.Registration2D.icp_register([new Algorithms.Reg2D { observed = kf.pc, si = t.Index }], pd).result;
                    if (best == null || r.score > best.score) (best, on) = (r, t);
                }
            if (best == null || best.score < settings.ScoreThres)
            {
                status = reloc ? $"relocalizing: best score {best?.score ?? 0:0.00}" : $"not localized: best score {best?.score ?? 0:0.00}";
                return false;
            }
            var pose = LessMath.Transform2D(on.Get2dP, Tuple.Create(best.x, best.y, best.th));
            (kf.x, kf.y, kf.th, kf.l_step) = (pose.Item1, pose.Item2, LessMath.normalizeTh(pose.Item3), 0);
            Algorithms.TightCoupler.CommitLocation(source, new Location(new Frame())
                { x = kf.x, y = kf.y, th = kf.th, st_time = kf.st_time, reference = on, l_step = 0 });
            status = $"localized on {on.id}, score {best.score:0.00}";
            if (reloc)
            {
                (relocalizing, relocalized, lastRelocalizeBestScore) = (false, true, best.score);
                relocalizedItems++;
                Diagnosis.Post($"{settings.name}: relocalized at {kf.x:0.0},{kf.y:0.0},{kf.th:0.00} on {on.id}, score {best.score:0.00}");
            }
            return true;
        }

        /// <summary>
        /// Takes a keyframe from the odometry: pairs it with the one before it (the odometry's own
        /// measure <paramref name="fromPrev"/>) and registers it against the nearest others.
        /// </summary>
        public void CommitFrame(LidarKeyframe kf, LidarKeyframe prev, Tuple<float, float, float> fromPrev)
        {
            var near = frames.Values.Where(f => f != prev && LessMath.dist(f.x, f.y, kf.x, kf.y) < settings.neighborMergeDistance)
                .OrderBy(f => LessMath.dist(f.x, f.y, kf.x, kf.y)).Take(3).ToArray();
            frames[kf.id] = kf;
            kf.NotifyPropertyChanged();
            if (prev != null && frames.ContainsKey(prev.id))
                Connect(new RegPair { template = prev, compared = kf, dx = fromPrev.Item1, dy = fromPrev.Item2, dth = fromPrev.Item3, score = 1, stable = true });
            foreach (var f in near) ImmediateCheck(f, kf);
        }

        void Connect(RegPair pair)
        {
            pairs.Add(pair);
            registered.Add(pair);
            pair.template.connected.Add(pair.compared.id);
            pair.compared.connected.Add(pair.template.id);
        }

        /// <summary>Registers keyframe b against a; a pair scoring ScoreThres or more is kept.</summary>
        public override void ImmediateCheck(Keyframe a, Keyframe b)
        {
            if (a is not LidarKeyframe la || b is not LidarKeyframe lb) return;
            if (registered.Exist(la.id, lb.id))
            {
                Debug.D.Log("* Warning: Already exist link");
                return;
            }
            var r = Algorithms.Registration2D.icp_register([new Algorithms.Reg2D { observed = lb.pc, si = la.Index }],
                LessMath.SolveTransform2D(la.Get2dP, lb.Get2dP)).result;
            if (r.score < settings.ScoreThres)
            {
                Diagnosis.Post($"{settings.name}: {la.id}-{lb.id} registration score {r.score:0.00} below {settings.ScoreThres}");
                return;
            }
            Connect(new RegPair { template = la, compared = lb, dx = r.x, dy = r.y, dth = r.th, score = r.score, stable = r.score >= settings.RScoreThres });
            Diagnosis.Post($"{settings.name}: registered {lb.id} on {la.id}, score {r.score:0.00}: {r.x:0.0},{r.y:0.0},{r.th:0.00}");
        }

        static void ReadRegions(BinaryReader br, HashSet<(int, int)> set)
        {
            lock (set)
            {
                set.Clear();
                for (int n = br.ReadInt32(); n > 0; n--) set.Add((br.ReadInt32(), br.ReadInt32()));
            }
        }

        public override void Start()
        {
            if (started) return;
            foreach (var kf in frames.Values) kf.NotifyPropertyChanged();
            status = "started";
            started = true;
        }

        /// <summary>Switches the running map to mode (0 mapping, 1 production, 3 dynamic), as its mode in detour.json would.</summary>
        public void SwitchMode(int mode)
        {
            settings.mode = mode;
            Diagnosis.Post($"{settings.name}: switched to mode {mode}");
        }

        /// <summary>Removes the keyframes marked for deletion (deletionType 10).</summary>
        public override void Trim()
        {
            foreach (var kf in frames.Values.Where(k => k.deletionType == 10).ToArray())
            {
                frames.TryRemove(kf.id, out _);
                foreach (var other in kf.connected.ToArray()) pairs.Remove(kf.id, other);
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
