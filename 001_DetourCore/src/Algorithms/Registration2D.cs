/*
 * Registers a 2D scan against a reference point index with an ICP loop and returns the best pose
 * seen as x, y and yaw in degrees. Each pass transforms the observed points (and any reflector
 * points from a second pair) by the current pose, matches them to nearest reference points, and
 * weights each match by distance with a cached piecewise-linear falloff. It then rotates about the
 * weighted centroid and solves a 2x2 system for translation. An optional phase-lock step shifts
 * the pose from multi-scale ripple registration, followed by a faster ICP pass. The "seq" stage
 * adds a coarse yaw search whose best seeds are refined recursively. Local functions share the
 * captured pose, sin/cos and per-point arrays, so transformPoints must refresh nobserved before
 * expect, rotate or translate read it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using DetourCore.Misc;
using System.Runtime.CompilerServices;
using DetourCore.CartDefinition;
using static LessokajiWeaverUtilities.Utilities.I18N;

namespace DetourCore.Algorithms
{
    /// <summary>
    /// Holds the registration entry point, its weight table and process-wide statistics that
    /// accumulate across every call.
    /// </summary>
    public static class Registration2D
    {

        /// <summary>
        /// Copied from the "reg2d.icp_register" entry of PerfInspect after each registration, so it
        /// reflects that registry's totals.
        /// </summary>
        [DebugMember(Name = "ICP配准次数"), DocumentTranslation(locale = "en", Name = "ICP registrations")]
        public static long icpCalls;
        /// <summary>
        /// Registry ticks converted to milliseconds through Stopwatch.Frequency and rounded to 3
        /// places.
        /// </summary>
        [DebugMember(Name = "ICP总耗时ms"), DocumentTranslation(locale = "en", Name = "ICP total time ms")]
        public static double icpMs;
        /// <summary>
        /// Total of the item counts passed to the registry, which are the iteration counts of each
        /// call.
        /// </summary>
        [DebugMember(Name = "ICP迭代总次数"), DocumentTranslation(locale = "en", Name = "ICP total iterations")]
        public static long icpIters;
        /// <summary>
        /// Items divided by calls, or 0 before any call has been recorded.
        /// </summary>
        [DebugMember(Name = "ICP每次配准迭代数"), DocumentTranslation(locale = "en", Name = "ICP iterations per registration")]
        public static double icpItersPerCall;
        [DebugMember(Name = "ICP最慢一次ms"), DocumentTranslation(locale = "en", Name = "ICP slowest call ms")]
        public static double icpMaxMs;
        /// <summary>
        /// Sum of the first inner-loop index at which the convergence gate held. It is added once
        /// per iterate() run, so one registration with a second ICP pass can contribute twice.
        /// </summary>
        [DebugMember(Name = "ICP实际收敛轮次(累计)"), DocumentTranslation(locale = "en", Name = "ICP actual converge iterations (total)")]
        public static long icpConvergeIter;
        /// <summary>
        /// Counts only iterate() runs in which the gate fired; runs that stop on the cap or exit
        /// early are not counted.
        /// </summary>
        [DebugMember(Name = "ICP收敛样本数"), DocumentTranslation(locale = "en", Name = "ICP converge samples")]
        public static long icpConvergeSamples;
        [DebugMember(Name = "ICP平均收敛轮次"), DocumentTranslation(locale = "en", Name = "ICP avg converge iterations")]
        public static double icpConvergeAvg;

        /// <summary>
        /// Number of per-iteration buckets in the convergence curve. Iteration indexes 1 to 39 are
        /// recorded and index 0 never is.
        /// </summary>
        public const int CurveLen = 40;
        /// <summary>
        /// Accumulators indexed by inner-loop iteration: sample count, summed |dx|+|dy| step,
        /// summed yaw step and summed score. They are shared by every call and only grow.
        /// </summary>
        private static readonly long[] curveN = new long[CurveLen];
        private static readonly double[] curveDxy = new double[CurveLen];
        private static readonly double[] curveDth = new double[CurveLen];
        private static readonly double[] curveScore = new double[CurveLen];

        /// <summary>
        /// Returns per-index averages for buckets that have samples. Each row divides the sums by
        /// the count, so a bucket with n=4 and curveDxy=10 reports dxy 2.5.
        /// </summary>
        public static object IcpCurve()
        {
            var rows = new List<object>();
            for (int i = 0; i < CurveLen; i++)
                if (curveN[i] != 0)
                    rows.Add(new
                    {
                        idx = i,
                        n = curveN[i],
                        dxy = Math.Round(curveDxy[i] / curveN[i], 4),
                        dth = Math.Round(curveDth[i] / curveN[i], 5),
                        score = Math.Round(curveScore[i] / curveN[i], 4)
                    });
            return rows;
        }

        /// <summary>
        /// pairs[0] supplies the observed points, the reference index si and optional per-reference
        /// weights, and pairs[1] (if any) supplies reflector points and their index. pd is the
        /// starting x, y and degrees. maxiter -1 means the configured cap. The returned pose is the
        /// best-scoring one over all iterations, not the last one.
        /// </summary>
        public static Reg2DResult icp_register(Reg2D[] pairs, Tuple<float, float, float> pd, int maxiter = -1, double discard_thres = 0.01, double valid_step = 0.001, bool skipPH = false, int source = 1, bool icp_again = true, bool reflexMatch = false, string stage = "/")
        {
            var icpTic = PerfInspect.Tic();
            using (PerfInspect.Measure("reg2d.call"))
            {
            // Resolved here so the recursive yaw refinement below receives the concrete cap.
            if (maxiter == -1) maxiter = Configuration.conf.guru.ICP2DMaxIter;
            // The angle is in degrees. sin and cos are kept in step with th only by applyRotation;
            // nothing else changes them.
            var sin = (float)Math.Sin(pd.Item3 / 180 * Math.PI);
            var cos = (float)Math.Cos(pd.Item3 / 180 * Math.PI);
            float dx = pd.Item1, dy = pd.Item2, th = pd.Item3;

            var observed = pairs[0].observed;
            // fastSi is non-null only when the index is a Plain2dPointIndex, which enables the
            // cached lookup in expect().
            var prevobserved = pairs[0].si;
            var fastSi = prevobserved as Plain2dPointIndex;
            // Without per-reference weights every reference point counts as 1, sized to the
            // reference count because it is indexed by nn.id.
            var perw = pairs[0].perWeight ?? Enumerable.Repeat(1.0f, prevobserved.oxys.Length).ToArray();
            // With fewer than 2 observed points there is nothing to align. A default result is
            // returned and the public counters are not refreshed.
            if (observed.Length < 2)
            {
                PerfInspect.Toc("reg2d.icp_register", icpTic, 0);
                return new Reg2DResult();
            }
            // Reflector points are appended after the observed ones in every per-point array, so
            // indexes from observed.Length up to totalLen refer to pairs[1].
            var reflexLen = pairs.Length > 1 ? pairs[1].observed.Length : 0;
            var preflexLen = pairs.Length > 1 ? pairs[1].si.oxys.Length : 0;
            var totalLen = observed.Length + reflexLen;
            var occurrences = new idx[totalLen];
            var nobserved = new Vector2[totalLen];
            var ws = new float[totalLen];
            // Best match weight claimed by each reference point, used in expect() to keep matches
            // roughly one-to-one.
            var pmax = new float[prevobserved.oxys.Length];
            // Stays 99 unless phaseLock() runs and overwrites it with the top ripple score.
            double phaselocker_score = 99;
            float score = -2, lastscore = 0;
            var niters = maxiter;
            int iter = 0;
            // bestScore starts at -1 so the first non-NaN scored iteration always becomes the
            // best; scores are clamped to at most 1.
            float bestScore = -1, bestX = dx, bestY = dy, bestTh = th;
            var bestOccurrences = new idx[totalLen];
            var bestWeights = new float[totalLen];
            // The per-iteration trace is collected only when this environment variable is exactly
            // "1".
            var iterationTrace = Environment.GetEnvironmentVariable("DETOUR_ICP_TRACE") == "1" ? new List<object>() : null;
            double lastTh = th, lastX = dx, lastY = dy;
            // Text log of poses that is only emitted by the NaN diagnostic in check().
            var debugRTU = $"{dx},{dy},{th}\r\n";
            int lastCoN = 0, wcnt = 0, rcnt = 0;
            
            // Distance multiplier: 1 up to 10000, rising linearly to 1.2 at 20000, to 1.5 at
            // 30000, and at the same slope beyond 30000 with no cap. For example, 25000 gives 1.2
            // + 5000 × 0.00003 = 1.35, and 50000 gives 2.5. It only affects the windowed rotation
            // estimate.
            float RangeBias(float range)
            {
                if (range <= 10000f) return 1.0f;
                if (range <= 20000f)
                {
                    float lowSlope = (1.2f - 1.0f) / (20000f - 10000f);
                    return 1.0f + (range - 10000f) * lowSlope;
                }
                if (range <= 30000f)
                {
                    float midSlope = (1.5f - 1.2f) / (30000f - 20000f);
                    return 1.2f + (range - 20000f) * midSlope;
                }
                float highSlope = (2.0f - 1.5f) / (40000f - 30000f);
                return 1.5f + (range - 30000f) * highSlope;
            }
            // Compute dsbias for each observed point
            var dsbias = new float[totalLen];
            // Ranges are measured in the sensor frame before any transform, so the bias does not
            // change between iterations.
            for (int i = 0; i < observed.Length; i++)
            {
                float range = observed[i].Length();
                dsbias[i] = RangeBias(range);
            }
            for (int i = 0; i < reflexLen; i++)
            {
                float range = pairs[1].observed[i].Length();
                dsbias[observed.Length + i] = RangeBias(range);
            }

            {
                // First ICP pass from the initial guess. The item count given to the timer is the
                // number of completed iterations.
                var before = iter;
                var pi = PerfInspect.Tic(); iterate(); PerfInspect.Toc("reg2d.icp_loop", pi, iter - before);
            }
            {
                var pt = PerfInspect.Tic();
                // Phase lock runs only when allowed and check() sees a finite pose with at least 7
                // matches.
                bool doPhase = !skipPH && check();
                PerfInspect.Toc("reg2d.check", pt);
                if (doPhase)
                {
                    { var pp = PerfInspect.Tic(); phaseLock(); PerfInspect.Toc("reg2d.phaseLock", pp); }
                    // The pass after phase lock requests fast mode, which iterate() honours only
                    // if configuration enables it.
                    if (icp_again) { var before = iter; var pi = PerfInspect.Tic(); iterate(true); PerfInspect.Toc("reg2d.icp_loop", pi, iter - before); }
                }
            }
            {
                // Final check() runs only for its side effect of resetting a NaN pose to zero with
                // score -1; its return value is ignored.
                var pt = PerfInspect.Tic(); check(); PerfInspect.Toc("reg2d.check", pt);
            }
            // Score of the last iteration is kept before the best pose replaces the current one.
            var lastiteratescore = score;
            // The best pose and its match and weight arrays replace the current ones. The arrays
            // are used directly, not copied again.
            if (bestScore >= 0) { dx = bestX; dy = bestY; th = bestTh; score = bestScore; occurrences = bestOccurrences; ws = bestWeights; }
            PerfInspect.Toc("reg2d.icp_register", icpTic, iter);
            PerfInspect.Toc("reg2d.icp_register[src" + source + "]", icpTic, iter);
            // Public ICP counters come from the central registry.
            var rreg = PerfInspect.Of("reg2d.icp_register");
            icpCalls = rreg.calls;
            icpIters = rreg.items;
            icpMs = Math.Round(rreg.ticks * 1000.0 / Stopwatch.Frequency, 3);
            icpMaxMs = Math.Round(rreg.maxTicks * 1000.0 / Stopwatch.Frequency, 3);
            icpItersPerCall = rreg.calls == 0 ? 0 : Math.Round((double)rreg.items / rreg.calls, 2);
            var rtn = new Reg2DResult()
            {
                result = new Reg2DPosScore()
                {
                    x = dx,
                    y = dy,
                    th = th,
                    score = score,
                    phaselocker_score = phaselocker_score
                },
                weights = ws,
                iterationTrace = iterationTrace,
                lastIterateScore = lastiteratescore,
                occurences = occurrences,
                iters = iter,
            };
            // Only the sequential stage searches yaw. The recursive calls use stage "seq-yaw", so
            // they never search again.
            if (stage == "seq")
            {
                // The search runs when the flag is set and the yaw guess exceeds 1 degree, or
                // whenever the refined score is below 0.6.
                if ((Configuration.conf.guru.ICP2DYawSearchOnTurn && Math.Abs(pd.Item3) > 1) || rtn.result.score < 0.6f)
                {
                    var ptr = PerfInspect.Tic();
                    var yawCandidates = new List<(float, float)>();
                    // 25 candidates from -6 to +6 degrees in 0.5-degree steps around the original
                    // yaw guess. Each candidate uses the original translation, not the refined
                    // pose.
                    for (int i = -12; i <= 12; i++)
                    {
                        var th_ = pd.Item3 + i * 0.5f;
                        var cos_ = (float)Math.Cos(th_ * Math.PI / 180);
                        var sin_ = (float)Math.Sin(th_ * Math.PI / 180);
                        var sScore = 0f;
                        // coarse yaw ranking on every second point
                        for (int cnt = 0; cnt < observed.Length; cnt += 2)
                        {
                            var pt = observed[cnt];
                            var tp = new Vector2(
                                pt.X * cos_ - pt.Y * sin_ + pd.Item1,
                                pt.X * sin_ + pt.Y * cos_ + pd.Item2);
                            var nn = prevobserved.NN(tp);
                            if (nn.id < 0) continue;
                            sScore += ComputeWeight((nn.XY - tp).Length());
                        }
                        yawCandidates.Add((th_, sScore));
                    }
                    // Item count is 25 candidates times ceil(n/2) points visited.
                    PerfInspect.Toc("reg2d.yaw.rank", ptr, 25 * ((observed.Length + 1) / 2));
                    var phase2 = PerfInspect.Tic();
                    var seeds = new List<float>();
                    // Candidates are taken best-first. Any within 1 degree of an already chosen
                    // seed is skipped, and at most two seeds are refined.
                    foreach (var (seed, seedscore) in yawCandidates.OrderByDescending(s => s.Item2))
                    {
                        if (seeds.Any(y => Math.Abs(y - seed) < 1)) continue;
                        seeds.Add(seed);
                        // Refinement skips phase lock and the second pass, and starts from the
                        // seed yaw with the original translation.
                        var refined = icp_register(pairs, Tuple.Create(pd.Item1, pd.Item2, seed),
                            maxiter, discard_thres, valid_step, true, source, false, reflexMatch, "seq-yaw");
                        // A refined result replaces the current one only if it is better by more
                        // than 0.01.
                        if (refined.result.score > rtn.result.score + 0.01f)
                        {
                            rtn = refined;
                        }
                        if (seeds.Count == 2) break;
                    }
                    PerfInspect.Toc("reg2d.yaw.refine", phase2, seeds.Count);
                }
            }
            // Timed per stage from the same start tick, so the time includes the yaw search.
            PerfInspect.Toc($"reg2d.stage.{stage}", icpTic, 0);
            return rtn;

            // Runs up to niters iterations, or niters × ICPFastIterFac in fast mode. Each
            // iteration does match, score, best-pose bookkeeping, convergence test, rotation,
            // retransform and translation, in that order.
            void iterate(bool fast = false)
            {
                fast &= Configuration.conf.guru.ICPUseFastMode;
                // The snapshot makes the first iteration's deltas zero; the ii > 0 guards below
                // keep that from counting as convergence.
                lastTh = th; lastX = dx; lastY = dy;
                // First iteration index at which the inner-loop convergence gate
                // (|dx|<1, |dy|<1, |th|<0.001 from previous) held with prior
                // progress. -1 if the gate never fired (cap / no-progress only).
                int firstConverge = -1;
                for (int ii = 0; ii < (fast ? (niters * Configuration.conf.guru.ICPFastIterFac) : niters); ii++)
                {
                    // The tiny starting sum keeps m /= sumw finite when no point matches.
                    float sumw = 1e-10f;
                    debugRTU += $"I{iter}:";
                    Vector2 m = Vector2.Zero;
                    { var pt = PerfInspect.Tic(); transformPoints(); PerfInspect.Toc("reg2d.update", pt); }
                    { var pt = PerfInspect.Tic(); expect(ref sumw, ref m); PerfInspect.Toc("reg2d.expect", pt); }
                    // Fewer than 2 matches ends the pass with the pose untouched. iter is not
                    // incremented and no convergence sample is recorded.
                    if (wcnt < 2) return;
                    // The score is the larger of reference coverage (claimed weight per reference
                    // point) and observed coverage (weight per observed point), capped at 1. For
                    // example, a pmax sum of 60 over 100 references gives 0.594, and sumw 50 over
                    // 80 observed gives 0.617, so the score is 0.617.
                    score = Math.Min(Math.Max(pmax.Sum() / (prevobserved.oxys.Length + 1), sumw / (observed.Length + 1)), 1f);
                    // With more than 3 reflectors on both sides, 60% comes from the better
                    // reflector match ratio. For example, rcnt 4 with 5 observed and 8 reference
                    // reflectors gives 0.8, so 0.6 × 0.8 + 0.4 × 0.617 = 0.727.
                    if (reflexLen > 3 && preflexLen > 3)
                        score = 0.6f * Math.Max((float)rcnt / reflexLen, (float)rcnt / preflexLen) + 0.4f * score;
                    iterationTrace?.Add(new { iter, x = dx, y = dy, th, score, pairs = wcnt });

                    // The pose here is the one that produced the current matches, because rotate
                    // and translate have not run yet this iteration. So the stored arrays
                    // correspond to the stored pose.
                    if (score > bestScore && !float.IsNaN(dx) && !float.IsNaN(dy) && !float.IsNaN(th))
                    {
                        bestScore = score;
                        bestX = dx; bestY = dy; bestTh = th;
                        Array.Copy(occurrences, bestOccurrences, totalLen);
                        Array.Copy(ws, bestWeights, totalLen);
                    }

                    // Deltas measure the previous step. translate() sets lastX/lastY and
                    // applyRotation() sets lastTh, so a skipped rotation leaves an older lastTh in
                    // place.
                    double xDelta = Math.Abs(dx - lastX), yDelta = Math.Abs(dy - lastY), thDelta = Math.Abs(th - lastTh);
                    if (ii > 0 && ii < CurveLen)
                    {
                        curveN[ii]++;
                        curveDxy[ii] += xDelta + yDelta;
                        curveDth[ii] += thDelta;
                        curveScore[ii] += score;
                    }
                    // The gate needs less than 1 unit of x and y movement and less than 0.001
                    // degrees of yaw change.
                    bool conv = xDelta < 1 && yDelta < 1 && thDelta < 0.001;
                    if (ii > 0 && conv && firstConverge < 0) firstConverge = ii;
                    // Convergence stops the loop only after ICP2DMinIter iterations. It breaks
                    // before rotating, so the pose stays the one just scored.
                    if (ii > Configuration.conf.guru.ICP2DMinIter && conv)
                        break;
                    lastscore = score;
                    { var pt = PerfInspect.Tic(); rotate(ref ii, ref m, ref sumw); PerfInspect.Toc("reg2d.rotate", pt); }
                    { var pt = PerfInspect.Tic(); transformPoints(); PerfInspect.Toc("reg2d.update", pt); }
                    { var pt = PerfInspect.Tic(); translate(); PerfInspect.Toc("reg2d.translate", pt); }
                    
                    lastCoN = wcnt;
                    debugRTU += "\r\n";
                    // iter counts completed rotate-and-translate steps across both passes and is
                    // reported in the result.
                    iter++;
                }
                // Averages the first firing index over iterate() runs in which the gate held.
                if (firstConverge >= 0)
                {
                    icpConvergeIter += firstConverge;
                    icpConvergeSamples++;
                    icpConvergeAvg = Math.Round(icpConvergeIter / (double)icpConvergeSamples, 2);
                }
            }

            // Applies the current rotation (cos, sin) and offset (dx, dy) to observed and
            // reflector points. The reflector points land in the tail of nobserved.
            void transformPoints()
            {
                for (int i = 0; i < observed.Length; i++)
                {
                    nobserved[i].X = observed[i].X * cos - observed[i].Y * sin + dx;
                    nobserved[i].Y = observed[i].X * sin + observed[i].Y * cos + dy;
                }
                for (int k = 0; k < reflexLen; k++)
                {
                    nobserved[observed.Length + k].X = pairs[1].observed[k].X * cos - pairs[1].observed[k].Y * sin + dx;
                    nobserved[observed.Length + k].Y = pairs[1].observed[k].X * sin + pairs[1].observed[k].Y * cos + dy;

                }
            }
            // Matches each transformed point to its nearest reference point and fills ws,
            // occurrences, pmax, wcnt and rcnt. It returns the weighted centroid of matched points
            // in m and their raw weight sum in sumw.
            void expect(ref float sumw, ref Vector2 m) // Expect
            {
                wcnt = 0; rcnt = 0;

                sumw = 1e-10f;
                for (int i = 0; i < pmax.Length; i++) pmax[i] = 0;
                for (int i = 0; i < observed.Length; i++)
                {
                    // Index guards throw with the offending sizes instead of a bare out-of-range
                    // error.
                    if (i >= nobserved.Length) throw new Exception($"i={i} >= nobserved.Length={nobserved.Length}");
                    if (i >= ws.Length) throw new Exception($"i={i} >= ws.Length={ws.Length}");
                    if (i >= occurrences.Length) throw new Exception($"i={i} >= occurrences.Length={occurrences.Length}");

                    // cached lookup when the reference is a Plain2dPointIndex;
                    // otherwise the index's own NN.
                    idx nn;
                    if (fastSi == null) nn = prevobserved.NN(nobserved[i]);
                    else if (!fastSi.TryCached(nobserved[i], out nn)) nn = fastSi.NNUncached(nobserved[i]);

                    // Unmatched points keep weight 0 and a negative id, which later steps skip.
                    ws[i] = 0f;
                    occurrences[i] = nn;
                    if (nn.id < 0) continue;

                    if (nn.id >= perw.Length) throw new Exception($"nn.id={nn.id} >= perw.Length={perw.Length}");
                    if (nn.id >= pmax.Length) throw new Exception($"nn.id={nn.id} >= pmax.Length={pmax.Length}");

                    var w = ComputeWeight((nn.XY - nobserved[i]).Length());
                    // ws includes the per-reference weight, but sumw and the centroid use the raw
                    // distance weight.
                    ws[i] = w * perw[nn.id];

                    sumw += w;
                    m += nobserved[i] * w;

                    wcnt++;
                    // A reference point already claimed by a stronger earlier match disables this
                    // match. Its weight still counts in sumw and wcnt. A weaker earlier match
                    // stays active, and ties keep both.
                    if (nn.id >= 0)
                    {
                        if (pmax[nn.id] > w) occurrences[i].id = -1;
                        else pmax[nn.id] = w;
                    }
                }
                // Reflectors match against the reflector index with no per-reference weight and no
                // one-to-one check. rcnt counts them separately for the score blend.
                for (int i = 0; i < reflexLen; i++)
                {
                    var j = i + observed.Length;
                    if (j >= ws.Length) throw new Exception($"i={j} >= ws.Length={ws.Length}");
                    if (j >= nobserved.Length) throw new Exception($"i={j} >= nobserved.Length={nobserved.Length}");
                    if (j >= occurrences.Length) throw new Exception($"i={j} >= occurrences.Length={occurrences.Length}");

                    ws[j] = 0f;
                    var nn = pairs[1].si.NN(nobserved[j]);
                    occurrences[j] = nn;
                    if (nn.id < 0) continue;

                    var w = ComputeWeight((nn.XY - nobserved[j]).Length());
                    ws[j] = w;
                    sumw += w;
                    m += nobserved[j] * w;


                    wcnt++; rcnt++;

                }

                // m becomes the weighted centroid of all matched transformed points, both observed
                // and reflector.
                m /= sumw;
            }

            // Estimates a yaw increment in radians and applies it. Two methods are used: a
            // windowed least-squares estimate late in the loop while yaw still moves, and
            // otherwise a robust average of per-point angles about the centroid.
            void rotate(ref int ii, ref Vector2 m, ref float sumw) // Rotation
            {
                const int csz = 7;
                // Windowing starts after iteration 8 and only while the last yaw step was at least
                // 0.02 degrees. It also needs more than 14 points so there are enough 7-point
                // windows.
                if (ii > 8 && System.Math.Abs(th - lastTh) >= 0.02 && totalLen > csz + 7)
                {
                    int tot = totalLen - csz;
                    double[] diffs = new double[tot], sumss = new double[tot];
                    float[] snum = new float[totalLen], sden = new float[totalLen], ssum = new float[totalLen];

                    for (int idx = 0; idx < totalLen; ++idx)
                    {
                        if (occurrences[idx].id == -1) continue;
                        var av = m - nobserved[idx];
                        var bv = nobserved[idx] - occurrences[idx].XY;
                        float weight = ws[idx] * dsbias[idx];
                        // Per point, -snum/sden accumulates w (p−m)×(q−p) over w|p−m|², the
                        // linearised rotation about m that moves p toward its match q. Unmatched
                        // points leave zeros.
                        snum[idx] = (bv.X * av.Y - bv.Y * av.X) * weight;
                        sden[idx] = weight * (nobserved[idx] - m).LengthSquared();
                        ssum[idx] = weight;
                    }

                    float wnum = 0, wden = 0, wsum = 0;
                    // The first window covers points 0 to 6 in array order. Later windows slide by
                    // one point, adding the new point and subtracting the one that left.
                    for (int idx = 0; idx < csz; idx++)
                    {
                        wnum += snum[idx];
                        wden += sden[idx];
                        wsum += ssum[idx];
                    }

                    sumss[0] = wsum;
                    // A window whose denominator is zero keeps estimate 0.
                    if (wden != 0) diffs[0] = -wnum / wden;

                    for (int idx = 1; idx < tot; idx++)
                    {
                        int rmidx = idx - 1, addidx = idx + csz - 1;
                        wnum += snum[addidx] - snum[rmidx];
                        wden += sden[addidx] - sden[rmidx];
                        wsum += ssum[addidx] - ssum[rmidx];

                        sumss[idx] = wsum;
                        if (wden != 0) diffs[idx] = -wnum / wden;
                    }

                    // Only the intq heaviest windows are averaged. For 70 points there are 63
                    // windows and intq = 11, and minw is the 11th-largest weight sum.
                    int intq = 1 + totalLen / 7;
                    double[] sumCpy = new double[tot];
                    System.Array.Copy(sumss, sumCpy, tot);
                    Array.Sort(sumCpy);
                    double minw = sumCpy[tot - intq];

                    double meandiff = 0.0; int cntt = 0;
                    // Qualifying windows are taken in array order until intq are found, so ties at
                    // minw may be cut off.
                    for (int idx = 0; idx < tot && cntt < intq; ++idx)
                    {
                        if (sumss[idx] >= minw)
                        {
                            meandiff += diffs[idx];
                            cntt++;
                        }
                    }

                    var rotTh = cntt > 0 ? (meandiff / cntt) : 0.0;
                    applyRotation(rotTh);


                    return;
                }



                // Low-weight points are filtered only when at least 50 points exceed 0.15.
                // Otherwise every matched point is used.
                var f = ws.Count(p => p > 0.15) < 50 ? 0f : 0.15f;
                var dts = new float[totalLen];

                int cntp = 0;
                for (int i = 0; i < totalLen; ++i)
                {
                    if (occurrences[i].id == -1) continue;
                    if (ws[i] < f) continue;
                    Vector2 a = nobserved[i] - m;
                    Vector2 b = occurrences[i].XY - m;

                    var al = a.Length();
                    var bl = b.Length();
                    // Points within 33 units of the centroid are skipped because a small lever arm
                    // makes the angle unstable.
                    if (al < 33 || bl < 33) continue;
                    // This is the signed angle from p−m to q−m, through asin of the normalised
                    // cross product.
                    float dTh = -LessMath.Asin((a.Y * b.X - a.X * b.Y) / al / bl);
                    // The negated comparison is also true for NaN, so non-finite angles are
                    // reported instead of stored.
                    if (!(dTh > -Math.PI - 0.3f && dTh < Math.PI + 0.3f))
                        Diagnosis.Post($"rotate p={dTh}?", "Reg2D");
                    else
                        dts[cntp++] = dTh;
                }
                // With fewer than 2 angles no rotation is applied and lastTh is not updated.
                if (cntp < 2) return;

                var dmean = 0f;
                // With 2 to 6 angles, three rounds of Gaussian reweighting are centred on the
                // current estimate, with spread equal to its mean absolute deviation. The result
                // is damped by 0.7.
                if (cntp < 7)
                {

                    var pdts = dts.Take(cntp).ToArray();
                    var initdth = pdts.Average();
                    for (int _ = 0; _ < 3; _++)
                    {
                        var deviations = pdts.Select(p => Math.Abs(p - initdth)).ToArray();
                        var spread = deviations.Average();
                        var gaussWeights = pdts.Select((p, i) => LessMath.gaussmf(p - initdth, spread, 0)).ToArray();
                        initdth = (float)(pdts.Select((p, i) => p * gaussWeights[i]).Sum() / gaussWeights.Sum());
                    }

                    dmean = initdth * 0.7f;
                }
                else
                {

                    const double gap = 0.35;
                    // With 7 or more angles, partial selection places the middle 30% between l and
                    // r for a trimmed mean. For 20 angles, l = 7 and r = 13, so 6 values are
                    // averaged.
                    int l = (int)(cntp * gap), r = (int)(cntp * (1.0 - gap));
                    LessMath.nth_element(dts, 0, l, cntp - 1);
                    LessMath.nth_element(dts, l + 1, r, cntp - 1);

                    for (int i = l; i < r; i++)
                        dmean += dts[i];
                    dmean /= (r - l);
                }

                applyRotation(dmean);
            }
            // Composes the increment onto sin and cos with angle-addition formulas instead of
            // rebuilding them from th. Then th is recomputed in degrees from atan2, which keeps it
            // within ±180.
            void applyRotation(double rotTh)
            {
                var ncos = (float)Math.Cos(rotTh);
                var nsin = (float)Math.Sin(rotTh);

                var newSin = cos * nsin + sin * ncos;
                var newCos = cos * ncos - sin * nsin;
                sin = newSin; cos = newCos;
                lastTh = th;
                th = (float)(Math.Atan2(sin, cos) / Math.PI * 180);
            }


            // Solves for the translation that minimises, over matches, fac((n·(dv−t))² +
            // λ|dv−t|²). This blends point-to-line along the reference normal with point-to-point
            // terms weighted by gicp_p2pfac. The normal equations are (λI + nnᵀ)t = n(n·dv) + λdv.
            void translate() // Translate
            {
                lastX = dx; lastY = dy;

                var ab = new float[4];
                var w = new float[2];

                // Reflectors share a configured portion scaled by the observed count. For example,
                // portion 0.5 with 400 observed and 10 reflectors gives each reflector weight 20.
                // It is only read inside the reflector branch.
                var rep = Configuration.conf.guru.ICP2dReflexTranslationPortion * observed.Length / reflexLen;

                for (int i = 0; i < totalLen; ++i)
                {
                    if (occurrences[i].id == -1) continue;
                    float lambda = Configuration.conf.guru.gicp_p2pfac;
                    float fac = ws[i];
                    Vector2 dv = occurrences[i].XY - nobserved[i];
                    Vector2 n = occurrences[i].N;
                    // Observed matches whose reference point has p false get 5% of their weight.
                    if (!occurrences[i].p && i < observed.Length) fac *= 0.05f;
                    if (i >= observed.Length)
                    {
                        fac = rep;
                        lambda = Configuration.conf.guru.ICP2dReflexWeightTranslateFac;

                        
                        // For reflectors the "normal" is the residual direction, so both terms
                        // pull along the residual.
                        n = dv / dv.Length();
                    }
                    ab[0] += (lambda + n.X * n.X) * fac;
                    ab[1] += n.X * n.Y * fac;
                    w[0] += (n.X * Vector2.Dot(n, dv) + dv.X * lambda) * fac;

                    ab[2] += n.Y * n.X * fac;
                    ab[3] += (lambda + n.Y * n.Y) * fac;

                    w[1] += (n.Y * Vector2.Dot(n, dv) + dv.Y * lambda) * fac;


                }


                // The 2x2 inverse is applied by Cramer's rule and the result is added to the
                // current offset.
                var idet = 1 / (ab[0] * ab[3] - ab[1] * ab[2]);
                dx += ab[3] * idet * w[0] + -ab[1] * idet * w[1];
                dy += -ab[2] * idet * w[0] + ab[0] * idet * w[1];

            }

            // Forwards the untransformed points in nobserved with the current pose to the ripple
            // registration. pxys holds references, with the first tl being ordinary points. The
            // result's Item1 and Item2 are shifts and Item3 is a score.
            Tuple<double, double, double> rippleRegister(float px, double gaussw, double c, double s,
                double pixsz, Vector2[] pxys, int tl)
            {
                return LidarRippleReg.RippleRegistration(nobserved, pxys, px, gaussw, dx, dy, c, s, observed.Length, tl, pixsz);
            }

            // Estimates a translation correction from ripple registration at three scales and
            // averages consistent estimates into dx and dy. The pose and sin/cos are left as they
            // are.
            void phaseLock()
            {
                // nobserved is reset to raw sensor coordinates because rippleRegister gets the
                // pose separately. The next iterate() call retransforms it.
                for (int i = 0; i < observed.Length; i++)
                    nobserved[i] = observed[i];
                for (int i = 0; i < reflexLen; i++)
                    nobserved[observed.Length + i] = pairs[1].observed[i];
                // Bearings are binned as atan2/π × 100 truncated, giving bins of 1.8 degrees, with
                // bin 0 covering both sides of zero.
                var angs = new HashSet<int>();
                foreach (var pt in observed)
                {
                    var tp = new Vector2(pt.X * cos - pt.Y * sin + dx,
                        pt.X * sin + pt.Y * cos + dy);
                    int ang = (int)(Math.Atan2(tp.Y, tp.X) / Math.PI * 100);
                    angs.Add(ang);

                }
                // Only reference points whose bearing bin is seen by a transformed observed point
                // are kept. Reflector references are filtered the same way and appended after
                // them.
                var coveredReference = prevobserved.oxys.Where(pt =>
                {
                    int ang = (int)(Math.Atan2(pt.Y, pt.X) / Math.PI * 100);
                    return angs.Contains(ang);
                }).ToArray();
                var phs = new (Tuple<double, double, double>, double)[3];
                Parallel.ForEach(Enumerable.Range(0, 3), i =>
                {
                    // The three runs use scales 147, 137 and about 124.8 with pixel sizes 1.1, 1.2
                    // and 1.31. Each result is stored with its scale.
                    double scale = 147 - Math.Pow(i, 1.15) * 10;
                    phs[i] = (rippleRegister((float)scale, 0.5, cos, sin,
                        Math.Pow(1.1, i) + 0.1,
                        coveredReference.Concat(pairs.Length <= 1 ? [] : pairs[1].si.oxys.Where(pt =>
                        {
                            int ang = (int)(Math.Atan2(pt.Y, pt.X) / Math.PI * 100);
                            return angs.Contains(ang);
                        })).ToArray(), coveredReference.Length), scale);
                });

                var phres = phs.OrderByDescending(ps => ps.Item1.Item3).ToArray();
                phaselocker_score = phres[0].Item1.Item3;
                int rs = 9;
                if (source == 1) rs = 10;

                // Both top-scoring runs must exceed 9, or 10 when source is 1, before any shift is
                // applied.
                if (phres[0].Item1.Item3 > rs && phres[1].Item1.Item3 > rs)
                {
                    var pairSum = ResolvePhaseShift(phres[0].Item1, phres[1].Item1, phres[0].Item2, phres[1].Item2);
                    // pairSum counts as two shifts, so the sum starts at count 2. Half of it is the
                    // reference used to pick each shift's alias from a period of 32 times its
                    // scale.
                    int pscnt = 2;
                    var bx = pairSum.Item1 / 2;
                    var by = pairSum.Item2 / 2;
                    var tx = pairSum.Item1; var ty = pairSum.Item2;
                    // Every run scoring above 10 is added again, including the top two, using
                    // whichever of its raw or period-shifted value lies closer to half the pair
                    // sum. For example, the period at scale 147 is 4704.
                    for (int i = 0; i < phres.Length; ++i)
                    {
                        if (phres[i].Item1.Item3 > 10)
                        {
                            var nsz = phres[i].Item2 * 32;
                            pscnt++;
                            var sx = phres[i].Item1.Item1;
                            var sxWrapped = phres[i].Item1.Item1 - nsz;
                            var sy = phres[i].Item1.Item2;
                            var syWrapped = phres[i].Item1.Item2 - nsz;
                            if (Math.Abs(sx - bx) < Math.Abs(sxWrapped - bx))
                                tx += sx;
                            else
                                tx += sxWrapped;
                            if (Math.Abs(sy - by) < Math.Abs(syWrapped - by))
                                ty += sy;
                            else
                                ty += syWrapped;
                        }
                    }
                    // The mean divides by all counted shifts. With all three runs above 10, pscnt
                    // is 5.
                    var mx = tx / pscnt;
                    var my = ty / pscnt;
                    dx += (float)mx; dy += (float)my;
                    debugRTU += $"PL:->{dx},{dy}\r\n";
                }

            }
            // Returns false after resetting a NaN pose to zero with score -1. It also returns
            // false with fewer than 7 matches from the last expect().
            bool check()
            {
                if (float.IsNaN(dx) || float.IsNaN(dy) || float.IsNaN(th) || float.IsNaN(score))
                {
                    // The NaN report is emitted only for source 0 with debugReg2D on.
                    if (source == 0 && Configuration.conf.guru.debugReg2D)
                        Diagnosis.Critical($"stage={stage}, co={occurrences.Count(p => p.id != -1)}, " +
                            $"iDelta=({pd.Item1:0.00}, {pd.Item2:0.00}, {pd.Item3:0.00})," +
                            $"last=({lastX:0.0},{lastY:0.0},{lastTh:0.0}), lastcon={lastCoN}, " +
                            $"debugRTU={debugRTU}, " +
                            $"iter={iter}, ob({observed.Length})<->si({prevobserved.oxys.Length})",
                            "reg2d:NaN"
                            );
                    dx = dy = th = 0;
                    score = -1;
                    return false;
                }
                if (wcnt < 7) return false;
                return true;
            }
            }
        }

        /// <summary>
        /// Distance knots and weights of the falloff. Weight is 1 at 0, 0.55 at 40, 0.15 at 200 and
        /// 0.001 at 800, interpolated linearly between knots.
        /// </summary>
        public static readonly float[] CWXs = { 0, 10, 20, 30, 40, 80, 200, 400, 800 };
        public static readonly float[] CWYs = { 1, 0.99f, 0.95f, 0.8f, 0.55f, 0.30f, 0.15f, 0.05f, 0.001f };
        /// <summary>
        /// One byte per 10-unit distance bucket, holding the weight scaled by 256.
        /// </summary>
        public static readonly byte[] caches = new byte[80];
        static Registration2D()
        {
            // Pre-calculate the cache on a 10-unit grid so ComputeWeight is a fast lookup
            for (int i = 5; i < 800; i++)
            {
                // Each bucket ends up holding the weight at its last sampled distance, 10k+9.
                // Bucket 3 stores the weight at 39, about 0.575, as 147, so a distance of 35 reads
                // 0.574 rather than 0.675. Weights near 800 fall below 1/256 and store 0.
                caches[i / 10] = (byte)(ComputeWeightSlow(i) * 256);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeWeight(float td)
        {
            if (td >= 800) return 0.0001f;
            return caches[(int)(td / 10)] / 256.0f;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeWeightSlow(float td)
        {
            int left = 0, right = CWXs.Length - 1;

            // bisect for the pair of knots around td
            while (right - left > 1)
            {
                int mid = (left + right) / 2;
                // Keeps CWXs[left] < td ≤ CWXs[right] for td inside the table.
                if (CWXs[mid] < td) left = mid;
                else right = mid;
            }

            float diff = CWXs[right] - CWXs[left];
            return (CWXs[right] - td) / diff * CWYs[left] +
                   (td - CWXs[left]) / diff * CWYs[right];
        }

        /// <summary>
        /// Combines two shift estimates, each ambiguous by its own period of 32 × scale, into a sum
        /// for each axis. It picks the pair of raw or wrapped values that agree best.
        /// </summary>
        internal static Tuple<double, double> ResolvePhaseShift(Tuple<double, double, double> ph1, Tuple<double, double, double> ph2,
            double pxsz, double pxsz2)
        {
            // r and p2 are the periods of the first and second estimate.
            var r = pxsz * 32;
            var p2 = pxsz2 * 32;
            var sumX = ph1.Item1;
            var d1 = Math.Abs(ph1.Item1 - ph2.Item1);
            var d2 = Math.Abs(ph1.Item1 - (ph2.Item1 - p2));
            var d3 = Math.Abs((ph1.Item1 - r) - ph2.Item1);
            var d4 = Math.Abs((ph1.Item1 - r) - (ph2.Item1 - p2));

            // When ph2 exceeds r, or its wrapped value falls below -r, only ph1 (raw or wrapped)
            // is returned. The choice depends on which is nearer the wrapped or raw ph2.
            if (ph2.Item1 > r)
            {
                if (Math.Abs(ph1.Item1 - (ph2.Item1 - p2)) > Math.Abs((ph1.Item1 - r) - (ph2.Item1 - p2)))
                    sumX = ph1.Item1 - r;
            }
            else if (ph2.Item1 - p2 < -r)
            {
                if (Math.Abs(ph1.Item1 - ph2.Item1) > Math.Abs((ph1.Item1 - r) - ph2.Item1))
                    sumX = ph1.Item1 - r;
            }
            else if (d1 < d2 && d1 < d3 && d1 < d4)
                sumX = ph1.Item1 + ph2.Item1;
            else if (d2 < d1 && d2 < d3 && d2 < d4)
                sumX = ph1.Item1 + (ph2.Item1 - p2);
            else if (d3 < d1 && d3 < d2 && d3 < d4)
                sumX = (ph1.Item1 - r) + ph2.Item1;
            else if (d4 < d1 && d4 < d2 && d4 < d3)
                sumX = (ph1.Item1 - r) + (ph2.Item1 - p2);

            // The Y axis repeats the X selection with the same periods.
            var sumY = ph1.Item2;
            var yd1 = Math.Abs(ph1.Item2 - ph2.Item2);
            var yd2 = Math.Abs(ph1.Item2 - (ph2.Item2 - p2));
            var yd3 = Math.Abs((ph1.Item2 - r) - ph2.Item2);
            var yd4 = Math.Abs((ph1.Item2 - r) - (ph2.Item2 - p2));
            if (ph2.Item2 > r)
            {
                if (Math.Abs(ph1.Item2 - (ph2.Item2 - p2)) > Math.Abs((ph1.Item2 - r) - (ph2.Item2 - p2)))
                    sumY = ph1.Item2 - r;
            }
            else if (ph2.Item2 - p2 < -r)
            {
                if (Math.Abs(ph1.Item2 - ph2.Item2) > Math.Abs((ph1.Item2 - r) - ph2.Item2))
                    sumY = ph1.Item2 - r;
            }
            else if (yd1 < yd2 && yd1 < yd3 && yd1 < yd4)
                sumY = ph1.Item2 + ph2.Item2;
            else if (yd2 < yd1 && yd2 < yd3 && yd2 < yd4)
                sumY = ph1.Item2 + (ph2.Item2 - p2);
            else if (yd3 < yd1 && yd3 < yd2 && yd3 < yd4)
                sumY = (ph1.Item2 - r) + ph2.Item2;
            else if (yd4 < yd1 && yd4 < yd2 && yd4 < yd3)
                sumY = (ph1.Item2 - r) + (ph2.Item2 - p2);

            return Tuple.Create(sumX, sumY);
        }


    }
}
