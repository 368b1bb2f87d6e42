/*
 * Holds a map of ground-texture keyframes in a concurrent dictionary keyed by id, and places the
 * cart by registering odometry keyframes against it. load and save share one binary layout: a
 * magic number, a count, then per keyframe its id, pose, two label flags and a length-prefixed
 * image. load does not read the images; it gives each keyframe a closure that reads them back from
 * the file. Commit is the main path: it picks nearby map keyframes, registers against them,
 * commits an accepted pose to TightCoupler and updates the status fields and telemetry.
 * RelocalizeNow reruns Commit on the latest keyframe, and Trim drops keyframes marked for
 * deletion.
 */
using System.Collections.Concurrent;
using DetourCore.Algorithms;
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
        long lastRegistered;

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
            // The magic number is checked before anything is cleared, so a wrong file leaves the
            // current keyframes in place.
            if (br.ReadInt32() != Magic) throw new InvalidDataException(filename + " is not a ground texture map");
            if (clearFrames)
            {
                foreach (var kf in points.Values) kf.RemoveHandle();
                points.Clear();
            }
            // When clearFrames is false the file is merged in, and a keyframe whose id is already
            // held replaces the earlier entry.
            for (int n = br.ReadInt32(); n > 0; n--)
            {
                var kf = new GroundTexKeyframe
                {
                    id = br.ReadInt32(), x = br.ReadSingle(), y = br.ReadSingle(), th = br.ReadSingle(),
                    labeledXY = br.ReadBoolean(), labeledTh = br.ReadBoolean(),
                };
                // images stay in the file and come into the keyframes' shared image cache when used
                int len = br.ReadInt32();
                // The image offset is recorded and the image bytes are skipped, so the stream is
                // at the next record; the closure reopens the file at that offset on every call.
                long at = br.BaseStream.Position;
                br.BaseStream.Seek(len, SeekOrigin.Current);
                kf.RecoverCroppedImage = () =>
                {
                    using var f = File.OpenRead(filename);
                    f.Position = at;
                    var img = new byte[len];
                    f.ReadExactly(img);
                    return img;
                };
                points[kf.id] = kf;
                // Keyframes loaded before Start are announced by Start instead.
                if (started) kf.NotifyPropertyChanged();
            }
            settings.filename = filename;
            Diagnosis.Post($"{settings.name}: loaded {points.Count} ground keyframes from {filename}");
        }

        /// <summary>Writes the keyframes in the form load reads.</summary>
        public void save(string filename)
        {
            var kfs = points.Values.ToArray();
            // The images are fetched before File.Create truncates the file, because loaded
            // keyframes read their images lazily from the file they came from, which may be this
            // one.
            var imgs = kfs.Select(k => k.CroppedImage).ToArray(); // read before the file is rewritten
            using (var bw = new BinaryWriter(File.Create(filename)))
            {
                bw.Write(Magic);
                bw.Write(kfs.Length);
                for (int i = 0; i < kfs.Length; i++)
                {
                    var kf = kfs[i];
                    bw.Write(kf.id); bw.Write(kf.x); bw.Write(kf.y); bw.Write(kf.th); bw.Write(kf.labeledXY); bw.Write(kf.labeledTh);
                    bw.Write(imgs[i].Length); bw.Write(imgs[i]);
                }
            }
            settings.filename = filename;
            Diagnosis.Post($"{settings.name}: saved {points.Count} ground keyframes to {filename}");
        }

        public override void Start()
        {
            foreach (var kf in points.Values) kf.NotifyPropertyChanged();
            status = "started";
            // Freshness is measured from the start, not from zero.
            lastRegistered = G.watch.TimeStampMillis;
            started = true;
        }

        /// <summary>The latest keyframe the odometry handed over, with its camera and registration core.</summary>
        (GroundTexKeyframe kf, Camera.DownCamera cam, RegCore rc) latest;

        protected override void RelocalizeNow()
        {
            var (kf, cam, rc) = latest;
            // The registration runs off the caller's thread. Nothing happens until a first
            // keyframe has arrived.
            if (kf != null) Task.Run(() => Commit(kf, cam, rc));
        }

        /// <summary>
        /// Takes a keyframe of the ground-texture odometry: registers it against the nearest map
        /// keyframe within viewField (after Relocalize: against the five nearest within
        /// relocalizationDist, with no prior); an accepted registration (MapCalibThres) places the
        /// cart and the keyframe on the map. With allowUpdate, a keyframe with no map keyframe
        /// within half the viewField is added.
        /// </summary>
        public void Commit(GroundTexKeyframe kf, Camera.DownCamera cam, RegCore rc)
        {
            latest = (kf, cam, rc);
            var now = G.watch.TimeStampMillis;
            // The flag is read once, so one call never mixes the two search modes even if
            // relocalization is requested meanwhile.
            bool reloc = relocalizing;
            var near = points.Values.Select(p => (p, d: LessMath.dist(p.x, p.y, kf.x, kf.y)))
                .Where(p => p.d < (reloc ? settings.relocalizationDist : settings.viewField)).OrderBy(p => p.d).ToArray();
            outOfMap = near.Length == 0;
            if (outOfMap)
                status = "out of map";
            else
            {
                GroundTexKeyframe t = null;
                (float X, float Y, float th, float score) r = default;
                foreach (var (p, _) in near.Take(reloc ? 5 : 1))
                {
                    // The prior is the keyframe's pose relative to the map keyframe, in
                    // registration pixels. The boolean argument is false while relocalizing.
                    var prior = GroundTexVO.ToPixels(cam, LessMath.SolveTransform2D(p.Get2dP, kf.Get2dP));
                    var pr = rc.Reg(p.CroppedImage, kf.CroppedImage, !reloc, prior.X, prior.Y, prior.th,
                        (float)settings.max_error_th, (float)settings.max_error_xy * RegCore.AlgoSize / cam.viewfieldX);
                    // The first candidate is always taken, so t is set after the loop because near
                    // is not empty here.
                    if (t == null || pr.score > r.score) (t, r) = (p, pr);
                }
                // A new object replaces the old one, so a reader of GetRegistrationTelemetry never
                // sees a half-updated record.
                telemetry = new RegistrationTelemetry { templateId = t.id, comparedId = kf.id, x = r.X, y = r.Y, th = r.th, conf = r.score, time = now };
                if (r.score >= settings.MapCalibThres)
                {
                    // The result is in pixels relative to t. It is converted back and composed
                    // with t's pose to give the keyframe's map pose.
                    var pose = LessMath.Transform2D(t.Get2dP, GroundTexVO.FromPixels(cam, r.X, r.Y, r.th));
                    (kf.x, kf.y, kf.th) = (pose.Item1, pose.Item2, pose.Item3);
                    TightCoupler.CommitLocation(cam, new Location(new Frame())
                        { x = pose.Item1, y = pose.Item2, th = pose.Item3, st_time = kf.st_time, reference = t, l_step = 0 });
                    badStreak = 0;
                    lastRegistered = now;
                    status = $"registered on {t.id}, confidence {r.score:0.0}";
                    if (reloc)
                    {
                        (relocalizing, relocalized, lastRelocalizeBestScore) = (false, true, r.score);
                        relocalizedItems++;
                        Diagnosis.Post($"{settings.name}: relocalized on {t.id}, confidence {r.score:0.0}");
                    }
                }
                else
                {
                    // This counts consecutive rejections. An out-of-map commit leaves it
                    // unchanged.
                    badStreak++;
                    status = $"confidence {r.score:0.0} on {t.id} below {settings.MapCalibThres}";
                }
            }
            freshness = now - lastRegistered;
            // For example, with viewField 400, a nearest map keyframe at 250 lets the keyframe be
            // added, and one at 150 does not. The keyframe goes in with the registered pose if one
            // was accepted, otherwise with its odometry pose.
            if (settings.allowUpdate && (near.Length == 0 || near[0].d > settings.viewField / 2))
            {
                points[kf.id] = kf;
                kf.NotifyPropertyChanged();
            }
        }

        public override void Trim()
        {
            // The matches are copied first, so the dictionary is not changed while it is being
            // enumerated.
            foreach (var kf in points.Values.Where(k => k.deletionType == 10).ToArray())
            {
                points.TryRemove(kf.id, out _);
                kf.RemoveHandle();
            }
        }

        public override UISelection ExtractSelection(string name)
        {
            // For example, "H_gtkf_42" selects keyframe 42. Another prefix, an unparsable id or an
            // unknown id gives null.
            if (name.StartsWith("H_gtkf_") && int.TryParse(name[7..], out var id) && points.TryGetValue(id, out var kf))
                return new UISelection { frame = kf, map = this };
            return null;
        }
    }
}
