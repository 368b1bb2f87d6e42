/*
 * Turns 3D lidar captures into 2D planar frames with motion de-skew. ReadLidar blocks until
 * copy.notify is pulsed and takes copy.lastCapture. In fineSweep mode it splits each capture at
 * its nearest and farthest valid points and stitches segments across captures; otherwise it uses
 * the whole capture. It warps every point by the smoothed pose delta in lastDelta and planarizes
 * the result through GenerateAzi, GenerateLines and Lines2Frame. The returned
 * PlannarizedRandom3dLidarFrame keeps the uncorrected capture, and when Correct is later called on
 * it, RecordDelta blends the measured delta into lastDelta for later frames, which ReadLidar
 * decays once too many ticks pass without such feedback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Threading;
using DetourCore;
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.Lidar;
using static DetourCore.CartDefinition.LayoutDefinition;
using static DetourCore.Configuration;
using DetourCore.Misc;
using ILGPU;
using ILGPU.Runtime.Cuda;
using ILGPU.Algorithms;
using static LessokajiWeaverUtilities.Utilities.I18N;
using MoreLinq;
using MoreLinq.Extensions;
using LessokajiWeaverUtilities.Utilities;
using Lidar3D = DetourDance.Lidar3D;

namespace DetourDance;

[DetourCore.CartDefinition.LayoutDefinition.ComponentType(Name = "二向化mid360雷达")]
[DocumentTranslation(locale = "en", Name = "Planarized Mid360 Lidar")]
[DocumentTranslation(locale = "ja", Name = "二向化mid360レーダー")]
public class PlanarMid360 : PlanarRotary3DLidar
{
    /// <summary>
    /// Multiplies every component of lastDelta on each read once the lag since the last correction
    /// exceeds decaySt; at 0.666 a delta of 30 shrinks to about 20, then about 13.3.
    /// </summary>
    [DetourCore.CartDefinition.FieldMember(Description = "delta衰减系数")]
    [DocumentTranslation(locale = "en", Description = "delta attenuation coefficient")]
    public float  decay = 0.666f;
    
    /// <summary>
    /// Blend weight of a newly measured delta in RecordDelta; 1 replaces lastDelta outright, 0
    /// ignores new measurements.
    /// </summary>
    [DetourCore.CartDefinition.FieldMember(Description = "delta更新系数")]
    [DocumentTranslation(locale = "en", Description = "delta update coefficient")]
    public float  refresh = 0.666f;
    
    /// <summary>
    /// Number of ticks since the last correction allowed before decay starts; with 2, decay applies
    /// from a lag of 3 on.
    /// </summary>
    [DetourCore.CartDefinition.FieldMember(Description = "衰减起始")]
    [DocumentTranslation(locale = "en", Description = "Decay start")]
    public int decaySt = 2;
    
    /// <summary>
    /// Scales the delta before it is applied in both ReadLidar and Correct; exactly 0 skips the
    /// warp altogether.
    /// </summary>
    [DetourCore.CartDefinition.FieldMember(Description = "纠正等级0~1")]
    [DocumentTranslation(locale = "en", Description = "Correction level (1/0)")]
    public float correctionLvl = 1f;
    
    /// <summary>
    /// Minimum spacing in milliseconds between returned frames, enforced by the sleep at the end of
    /// ReadLidar.
    /// </summary>
    [DetourCore.CartDefinition.FieldMember(Description = "最短帧时间")]
    [DocumentTranslation(locale = "en", Description = "Minimum frame time")]
    public int frameTime = 30;
    
    /// <summary>
    /// Selects the segmented reading in ReadLidar, which normally yields two frames per capture
    /// instead of one.
    /// </summary>
    [DetourCore.CartDefinition.FieldMember(Description = "使用精确扫描")]
    [DocumentTranslation(locale = "en", Description = "Use precise scanning")]
    [DocumentTranslation(locale = "ja", Description = "正確なスキャンを使用")]
    public bool fineSweep;

    public override ComponentStat status { get; set; } = new Mid360Stat();

    /// <summary>
    /// Typed view of status; if status is replaced by an object of another type, any use of stat
    /// throws InvalidCastException.
    /// </summary>
    private new Mid360Stat stat => (Mid360Stat)status;

    public class Mid360Stat : Planar3DLidarStat
    {
        /// <summary>
        /// Millisecond timestamp of the previous return from ReadLidar, used for the frameTime
        /// throttle.
        /// </summary>
        [StatusMember(Name = "上次输出时间")]
        [DocumentTranslation(locale = "en", Name = "Last output time")]
        public long lastOut;

        [StatusMember(Name = "读取方向")]
        [DocumentTranslation(locale = "en", Name = "Reading direction")]
        public int direction;
        
        /// <summary>
        /// State of the fineSweep segment reader: 0 reads from the capture start to the lower
        /// extreme index, 1 between the two extremes, 2 from the higher extreme to the end.
        /// </summary>
        [StatusMember(Name = "读取位置")]
        [DocumentTranslation(locale = "en", Name = "Reading position")]
        public int phase;

        /// <summary>
        /// Index of the farthest point beyond ignoreDist in the current reference capture; minPnt
        /// below holds the nearest.
        /// </summary>
        [StatusMember(Name = "高点位置")]
        [DocumentTranslation(locale = "en", Name = "High point position")]
        public int maxPnt;
        
        [StatusMember(Name = "低点位置")]
        [DocumentTranslation(locale = "en", Name = "Low point position")]
        public int minPnt;
        
        /// <summary>
        /// tick minus previousCorrecting, refreshed on every ReadLidar.
        /// </summary>
        [StatusMember(Name = "纠正延迟")]
        [DocumentTranslation(locale = "en", Name = "Correction delay")]
        public int deltaLag;
        
        [StatusMember(Name = "纠正量")]
        [DocumentTranslation(locale = "en", Name = "Correction amount")]
        public string delta = "/";
        
        /// <summary>
        /// Counter of the last frame whose Correct ran; -1 until then, so the first lag equals tick
        /// + 1.
        /// </summary>
        [StatusMember(Name = "上次纠正")]
        [DocumentTranslation(locale = "en", Name = "Last correction")]
        public long previousCorrecting = -1;
        
        [StatusMember(Name = "性能")]
        [DocumentTranslation(locale = "en", Name = "Performance")]
        public string perf = "/";
    }

    /// <summary>
    /// Last capture consumed by the fineSweep reader; its extremes decide where segments start and
    /// end, and its counter shows how many captures were skipped.
    /// </summary>
    private Lidar3DFrame reference;
    /// <summary>
    /// Smoothed motion delta across one frame (x, y, rotation in degrees), written by RecordDelta
    /// and decayed and applied in ReadLidar.
    /// </summary>
    private Tuple<float, float, float> lastDelta = Tuple.Create(0f, 0f, 0f);
    
    /// <summary>
    /// Output frame counter; frames are stamped with it, so previousCorrecting and the lag computed
    /// from it are in these units.
    /// </summary>
    private long tick;

    /// <summary>
    /// Planar frame that keeps the uncorrected 3D capture in frame3d so Correct can warp it again
    /// with a delta measured for this frame.
    /// </summary>
    public class PlannarizedRandom3dLidarFrame : PlanarRotary3DLidar.PlannarizedLidar3dFrame
    {
        /// <summary>
        /// Copies only raw and counter from the wrapped frame; the caller sets frame3d, as
        /// ReadLidar does.
        /// </summary>
        public PlannarizedRandom3dLidarFrame(PlanarRotary3DLidar.PlannarizedLidar3dFrame wrapped)
        {
            raw = wrapped.raw;
            counter = wrapped.counter;
        }

        /// <summary>
        /// Exponential moving average per component: new = old·(1 − refresh) + delta·refresh. With
        /// old x 0, delta x 30 and refresh 0.666 the stored x becomes about 20. It also stamps this
        /// frame's counter as the last correction, which resets the decay lag.
        /// </summary>
        public void RecordDelta(Tuple<float, float, float> delta)
        {
            var src = (PlanarMid360)source!;

            var ratio = 1 - src.refresh;
            src.lastDelta = Tuple.Create(src.lastDelta.Item1 * ratio + delta.Item1 * src.refresh, src.lastDelta.Item2 * ratio + delta.Item2 * src.refresh, src.lastDelta.Item3 * ratio + delta.Item3 * src.refresh);
            src.stat.previousCorrecting = counter;
        }

        /// <summary>
        /// Records the delta even when correctionLvl is 0, so the feedback keeps flowing while
        /// warping is off; the lastDelta argument is only passed on to the base fallback.
        /// </summary>
        public override Vector2[] Correct(Tuple<float, float, float> lastDelta, Tuple<float, float, float> delta)
        {
            RecordDelta(delta);

            var source = (PlanarMid360)this.source;
            if(source.correctionLvl == 0f) return base.original;
            
            delta = new(delta.Item1 * source.correctionLvl, delta.Item2 * source.correctionLvl, delta.Item3 * source.correctionLvl);
            // Warps frame3d, the capture before ReadLidar's own correction, so the predicted delta
            // is not stacked on top of the measured one.
            var f = CorrectFrame(frame3d, delta);
            var azis = source.GenerateAzi(f);
            var lines = source.GenerateLines(f.rawAZD, f.rawXYZ, azis);
            // When GenerateLines returns null, the base implementation produces the result
            // instead.
            if (lines == null) return base.Correct(lastDelta, delta);
            // Lines2Frame yields polar points with th in degrees; each is scaled by scale and
            // converted to Cartesian x, y.
            var pts = source.Lines2Frame(lines, 0).raw.Select(p => new Vector2((float)(p.d * source.scale * Math.Cos(p.th / 180 * Math.PI)), (float)(p.d * source.scale * Math.Sin(p.th / 180 * Math.PI)))).ToArray();
            
            // Each point is moved into the cart frame with the sensor pose (x, y, th) and dropped
            // if it lies inside the chassis contour; the transform runs twice per point, once per
            // coordinate.
            if (source.useChassisFilter) pts = pts.Where(p => !LessMath.IsPointInPolygon4(Configuration.conf.layout.chassis.contour, LessMath.Transform2D(Tuple.Create(source.x, source.y, source.th), Tuple.Create(p.X, p.Y, 0f)).Item1, LessMath.Transform2D(Tuple.Create(source.x, source.y, source.th), Tuple.Create(p.X, p.Y, 0f)).Item2)).ToArray();
            return corrected = pts;
        }
    }

    /// <summary>
    /// Rebuilds a capture with every point de-skewed, treating point i as sampled at fraction i /
    /// length of the sweep, so rawXYZ must be at least as long as rawAZD. Azimuth is recomputed in
    /// degrees from the moved X and Y; range, altitude and intensity are copied unchanged.
    /// </summary>
    public static Lidar3DFrame CorrectFrame(Lidar3DFrame input, Tuple<float, float, float> d)
    {
        Lidar3DFrame corrected = new()
        {
            rawAZD = new Lidar3D.LidarPoint3D[input.rawAZD.Length],
            rawXYZ = new Vector3[input.rawXYZ.Length]
        };

        for (int i = 0; i < input.rawAZD.Length; i++)
        {
            var c = CorrectPoint(input.rawXYZ[i], 1f * i / input.rawAZD.Length, d);

            corrected.rawXYZ[i] = c;
            
            var azi = LessMath.Atan2(c.Y, c.X) / LessMath.PI * 180;
            corrected.rawAZD[i] = new Lidar3D.LidarPoint3D()
            {
                altitude = input.rawAZD[i].altitude,
                azimuth = azi,
                d = input.rawAZD[i].d,
                intensity = input.rawAZD[i].intensity,
            };
        }

        return corrected;
    }

    /// <summary>
    /// Moves a point by the motion still to come after it was sampled, (1 − lerpVal)·d, expressed
    /// in the frame rotated by then, so the first points move by nearly all of d and the last
    /// barely move; Z is untouched. Example: d = (100, 0, 0) and lerpVal 0.5 give lx 50, no
    /// rotation and tx 50, so X grows by 50.
    /// </summary>
    public static Vector3 CorrectPoint(Vector3 xyz, float lerpVal, Tuple<float, float, float> d)
    {
        var corrected = xyz;
        
        var lx = lerpVal * d.Item1;
        var ly = lerpVal * d.Item2;
        var lth = lerpVal * d.Item3;
        var dth = (lerpVal * d.Item3) / 180 * LessMath.PI;
        var dcs = LessMath.Cos(dth);
        var dsn = LessMath.Sin(dth);

        var tx = (d.Item1 - lx) * dcs + (d.Item2 - ly) * dsn;
        var ty = -(d.Item1 - lx) * dsn + (d.Item2 - ly) * dcs;
        var mth = (d.Item3 - lth) * LessMath.PI / 180;
        var mcs = LessMath.Cos(-mth);
        var msn = LessMath.Sin(-mth);
                
        corrected.X = xyz.X * mcs - xyz.Y * msn + tx;
        corrected.Y = xyz.X * msn + xyz.Y * mcs + ty;

        return corrected;
    }

    public override LidarFrame ReadLidar()
    {
        Lidar3DFrame input;

        if (fineSweep)
        {
            List<Vector3> rawXYZ = new();
            List<Lidar3D.LidarPoint3D> rawAZD = new();

            // Appends the next segment of reference and returns true when a frame is complete.
            // Phase 1 returns the middle segment alone; phase 2 appends the tail and returns
            // false, so the loop waits and phase 0 then adds the next capture's head, giving a
            // frame across the capture boundary. Without a reference it only sets phase 1.
            bool readDirection()
            {
                if (reference == null)
                {
                    stat.phase = 1;
                    return false;
                }
                if (stat.phase == 0)
                {
                    Read(0, stat.maxPnt < stat.minPnt ? stat.maxPnt : stat.minPnt);
                    stat.phase = 1;
                    return true;
                }
                else if (stat.phase == 1)
                {
                    if (stat.maxPnt < stat.minPnt)
                    {
                        Read(stat.maxPnt, stat.minPnt);
                    }
                    else
                    {
                        Read(stat.minPnt, stat.maxPnt);
                    }
                    stat.phase = 2;
                    return true;
                }
                else if (stat.phase == 2)
                {

                    Read(stat.maxPnt < stat.minPnt ? stat.minPnt : stat.maxPnt, reference.rawXYZ.Length);
                    stat.phase = 0;
                    return false;
                }

                return false;
            }

            void Read(int st, int end)
            {
                // Each segment is widened by 4000 points on both sides, clamped to the array, so
                // neighbouring frames overlap.
                for (int i = Math.Max(0, st - 4000);
                     i < Math.Min(reference.rawAZD.Length, end + 4000);
                     i++)
                {
                    rawXYZ.Add(reference.rawXYZ[i]);
                    rawAZD.Add(reference.rawAZD[i]);
                }
            }

            while (true)
            {
                if (readDirection()) break;

                lock (copy.notify)
                {
                    Monitor.Wait(copy.notify);
                }

                // Parsed as (a - b) ?? 1: with no previous reference the lifted subtraction is
                // null and advance is 1.
                var advance = copy.lastCapture.counter - reference?.counter ?? 1;
                reference = copy.lastCapture;
                
                // Finds the farthest and nearest points beyond ignoreDist; while minPnt still
                // points at an ignored entry, both restart at the current valid index. If every
                // point is ignored both stay 0.
                stat.maxPnt = stat.minPnt = 0;
                for (int i = 0; i < reference.rawAZD.Length; i++)
                {
                    if (reference.rawAZD[i].d <= ignoreDist) continue;
                    if (reference.rawAZD[stat.minPnt].d <= ignoreDist) stat.maxPnt = stat.minPnt = i;
                    if (reference.rawAZD[i].d > reference.rawAZD[stat.maxPnt].d)
                        stat.maxPnt = i;
                    else if (reference.rawAZD[i].d < reference.rawAZD[stat.minPnt].d)
                        stat.minPnt = i;
                }

                // The counter did not advance by exactly one, so the partial tail is discarded and
                // reading restarts between the extremes. A capture normally yields two frames, so
                // tick moves by advance*2 in total. For advance 3, that is +5 here and +1 after the loop.
                if (advance != 1)
                {
                    tick += advance * 2 - 1;
                    stat.phase = 1;
                    rawXYZ.Clear();
                    rawAZD.Clear();
                }
            }
            tick++;

            input = new()
            {
                rawAZD = rawAZD.ToArray(),
                rawXYZ = rawXYZ.ToArray(),
            };
        }
        else
        {
            lock (copy.notify)
            {
                Monitor.Wait(copy.notify);
            }
            tick++;
            input = copy.lastCapture;
        }

        var time = G.watch.ElapsedTicks; G.At("p1");
        
        // Beyond decaySt the decay runs once per call, so lastDelta fades geometrically while no
        // feedback arrives.
        stat.deltaLag = (int)(tick - stat.previousCorrecting);
        if (tick - stat.previousCorrecting > decaySt) lastDelta = Tuple.Create(lastDelta.Item1 * decay, lastDelta.Item2 * decay, lastDelta.Item3 * decay);
        
        G.At("c");
        var correctedFrame = correctionLvl == 0f ? input : CorrectFrame(input, Tuple.Create(lastDelta.Item1 * correctionLvl, lastDelta.Item2 * correctionLvl, lastDelta.Item3 * correctionLvl));
        G.At("gaa");
        var azis = GenerateAzi(correctedFrame);
        G.At("gl");
        var lines = GenerateLines(correctedFrame.rawAZD, correctedFrame.rawXYZ, azis);
        
        // Even an empty frame carries tick, so the counter keeps advancing.
        if (lines == null) return new LidarFrame()
        {
            raw = new Lidar2D.RawLidar[0],
            counter = tick
        };

        // Milliseconds from the end of reading to here, covering correction and line generation.
        stat.planarTime = 1.0 * (G.watch.ElapsedTicks - time) / Stopwatch.Frequency * 1000;

        stat.perf = string.Join(",", G.Gather().Select(p => $"{p.Key}:{p.Value}"));
        
        var r = new PlannarizedRandom3dLidarFrame(Lines2Frame(lines, tick));
        // Keeps the uncorrected input, which Correct re-warps with its own delta.
        r.frame3d = input;

        // Sleeps the rest of frameTime since the previous return: with frameTime 30 and the last
        // output 12 ms ago it sleeps 18 ms, and it sleeps 0 when already past due.
        Thread.Sleep((int)Math.Max(0, frameTime - (G.watch.MillisecondsFromStart - stat.lastOut)));
        stat.lastOut = G.watch.MillisecondsFromStart;

        return r;
    }
}
