/*
 * Labels points of a current 3D cloud as Dynamic or Movable by how far they land from a reference
 * cloud after the current-to-reference transform. The reference is reduced to per-voxel centroids,
 * and a ground height is estimated from a low percentile of current Z values. Sampled current
 * points above the ground are transformed and matched to nearby centroids, and points whose
 * residual is too large become candidates. Candidates are grouped into 2D XY cells, and whole
 * cells are kept or dropped, so every point in an accepted cell gets the same label and
 * confidence. Ratio guards can reject the frame at two stages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using DetourCore.Algorithms;

namespace DetourDance.Lidar3DSLAM;

/// <summary>
/// Label current 3D point cloud points against a reference cloud.
/// Static points land near the reference after the current-to-reference transform.
/// Points that still look far from the reference are marked Dynamic/Movable.
/// </summary>
public static class Lidar3DTemporalResidualSemantic
{
    /// <summary>
    /// Returns one label and confidence slot per current point, indexed like the input; points that
    /// are skipped, matched closely or in dropped clusters keep the array defaults (zero
    /// confidence).
    /// </summary>
    public static TemporalResidualSemantic3DResult Label(
        Vector3[] reference,
        Vector3[] current,
        QT_Transform targetFromCurrent,
        TemporalResidualSemantic3DOptions? options = null)
    {
        var sw = Stopwatch.StartNew();
        // Null options and arrays are replaced by defaults so an empty input yields a rejected
        // result instead of an exception.
        options ??= new TemporalResidualSemantic3DOptions();
        reference ??= Array.Empty<Vector3>();
        current ??= Array.Empty<Vector3>();
        targetFromCurrent.computeMat();
        var result = new TemporalResidualSemantic3DResult
        {
            InputCount = current.Length,
            ReferenceCount = reference.Length,
            Labels = new CloudPointLabel[current.Length],
            Confidence = new float[current.Length],
        };
        // The label and confidence arrays are already sized to current.Length, so callers can
        // index them even on this rejected path.
        if (reference.Length == 0 || current.Length == 0)
        {
            result.Rejected = true;
            result.Reason = "empty input";
            sw.Stop();
            result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return result;
        }

        // The voxel size is floored at 120 mm, so a smaller configured value still gives 120 mm
        // cells.
        float voxel = MathF.Max(120.0f, options.ReferenceVoxelMm);
        var cells = BuildReferenceCells(reference, options, voxel);
        if (cells.Count < 16)
        {
            result.Rejected = true;
            result.Reason = $"too few reference cells {cells.Count}";
            sw.Stop();
            result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return result;
        }

        float groundZ = EstimateGroundZ(current, options);
        var candidates = new List<Candidate>(Math.Min(current.Length, 4096));
        var clusters = new Dictionary<long, ClusterBucket>();
        // Ceiling division giving the sample stride: 10000 points with MaxCurrentPoints 4096 gives
        // (10000+4095)/4096 = 3, so about 3334 points are visited.
        int stride = Math.Max(1, (current.Length + Math.Max(1, options.MaxCurrentPoints) - 1) / Math.Max(1, options.MaxCurrentPoints));
        // Number of neighbour cells searched per axis: a 300 mm radius with 200 mm voxels gives
        // ceil(1.5) = 2, a 5x5x5 block of cells.
        int searchCells = Math.Max(1, (int)Math.Ceiling(options.SearchRadiusMm / voxel));
        // Thresholds are squared so they can be compared with squared distances without a square
        // root per point.
        float maxDist2 = options.SearchRadiusMm * options.SearchRadiusMm;
        float movableResidual2 = options.MovableResidualMm * options.MovableResidualMm;
        float dynamicResidual2 = options.DynamicResidualMm * options.DynamicResidualMm;
        float clusterVoxel = MathF.Max(120.0f, options.ClusterVoxelMm);

        for (int i = 0; i < current.Length; i += stride)
        {
            var p = current[i];
            if (!IsUsablePoint(p, options))
                continue;
            // Points within GroundClearanceMm above the estimated ground are ignored, so the floor
            // is never labelled.
            if (p.Z - groundZ <= options.GroundClearanceMm)
                continue;
            var asRef = targetFromCurrent.Transform(p);
            if (!IsFinite(asRef))
                continue;
            float dist2;
            CloudPointLabel label;
            float residual;
            // Distances are measured to reference cell centroids, not raw points; with no centroid
            // inside the search radius the point is Movable with the radius as its residual.
            if (!TryNearest(cells, asRef, voxel, searchCells, maxDist2, out dist2))
            {
                label = CloudPointLabel.Movable;
                residual = options.SearchRadiusMm;
            }
            else if (dist2 >= dynamicResidual2)
            {
                label = CloudPointLabel.Dynamic;
                residual = MathF.Sqrt(dist2);
            }
            else if (dist2 >= movableResidual2)
            {
                label = CloudPointLabel.Movable;
                residual = MathF.Sqrt(dist2);
            }
            else
            {
                // A residual below the movable threshold counts as static and leaves the point
                // unlabelled.
                continue;
            }

            // Clusters are keyed on the transformed XY position only, so points stacked vertically
            // fall in the same cluster.
            long ck = GridKey2D(asRef.X, asRef.Y, clusterVoxel);
            var cand = new Candidate
            {
                Index = i,
                Residual = residual,
                Label = label,
                Point = asRef,
                ClusterKey = ck,
            };
            int candId = candidates.Count;
            candidates.Add(cand);
            if (!clusters.TryGetValue(ck, out var bucket))
                clusters[ck] = bucket = new ClusterBucket();
            bucket.Add(candId, cand);
        }

        result.CandidateCount = candidates.Count;
        // No candidates is a normal, non-rejected result in which every point keeps the default
        // label.
        if (candidates.Count == 0)
        {
            sw.Stop();
            result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return result;
        }
        // The ratio is taken against the full current count, not the sampled count, so with stride
        // 3 at most about a third of points can ever be candidates.
        if (candidates.Count > current.Length * ClampRatio(options.MaxCandidateRatio))
        {
            result.Rejected = true;
            result.Reason = $"candidate ratio too high {candidates.Count}/{current.Length}";
            sw.Stop();
            result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return result;
        }

        int labelledCount = 0;
        foreach (var bucket in clusters.Values)
        {
            int n = bucket.CandidateIds.Count;
            float spanX = bucket.MaxX - bucket.MinX;
            float spanY = bucket.MaxY - bucket.MinY;
            if (n < Math.Max(1, options.MinClusterPoints) ||
                spanX > options.MaxClusterSpanMm ||
                spanY > options.MaxClusterSpanMm)
            {
                result.RejectedClusters++;
                continue;
            }

            result.AcceptedClusters++;
            float meanResidual = bucket.ResidualSum / Math.Max(1, n);
            // A cluster is Dynamic when at least half its members voted Dynamic or its mean
            // residual reaches the dynamic threshold: 5 votes among 10 gives 10 >= 10, Dynamic.
            bool dynamicCluster = bucket.DynamicVotes * 2 >= n || meanResidual >= options.DynamicResidualMm;
            var label = dynamicCluster ? CloudPointLabel.Dynamic : CloudPointLabel.Movable;
            // Confidence rises from 0.35 with the mean residual: with DynamicResidualMm 500 a mean
            // of 400 gives 0.35 + 400/1000 = 0.75, and a mean of 650 or more clamps to 1.
            float confidence = Clamp01(0.35f + meanResidual / MathF.Max(options.DynamicResidualMm * 2.0f, 1.0f));
            foreach (int candId in bucket.CandidateIds)
            {
                var c = candidates[candId];
                result.Labels[c.Index] = label;
                result.Confidence[c.Index] = confidence;
                if (label == CloudPointLabel.Dynamic)
                    result.DynamicCount++;
                else
                    result.MovableCount++;
                labelledCount++;
            }
        }

        // If too many points end up labelled, every label and confidence is cleared and the frame
        // is rejected rather than returning a partial labelling.
        if (labelledCount > current.Length * ClampRatio(options.MaxLabeledRatio))
        {
            Array.Clear(result.Labels, 0, result.Labels.Length);
            Array.Clear(result.Confidence, 0, result.Confidence.Length);
            result.DynamicCount = 0;
            result.MovableCount = 0;
            result.Rejected = true;
            result.Reason = $"labeled ratio too high {labelledCount}/{current.Length}";
        }
        sw.Stop();
        result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return result;
    }

    /// <summary>
    /// Running statistics for one 2D cluster cell, updated per candidate so no second pass over
    /// members is needed.
    /// </summary>
    private sealed class ClusterBucket
    {
        public readonly List<int> CandidateIds = new List<int>();
        public float MinX = float.MaxValue, MaxX = float.MinValue;
        public float MinY = float.MaxValue, MaxY = float.MinValue;
        public float ResidualSum;
        public int DynamicVotes;

        public void Add(int candidateId, Candidate candidate)
        {
            CandidateIds.Add(candidateId);
            ResidualSum += candidate.Residual;
            if (candidate.Label == CloudPointLabel.Dynamic)
                DynamicVotes++;
            if (candidate.Point.X < MinX) MinX = candidate.Point.X;
            if (candidate.Point.X > MaxX) MaxX = candidate.Point.X;
            if (candidate.Point.Y < MinY) MinY = candidate.Point.Y;
            if (candidate.Point.Y > MaxY) MaxY = candidate.Point.Y;
        }
    }

    private struct Candidate
    {
        public int Index;
        public float Residual;
        public CloudPointLabel Label;
        public long ClusterKey;
        public Vector3 Point;
    }

    /// <summary>
    /// Per-voxel running sum and count used to form the reference centroids.
    /// </summary>
    private struct CellAccum
    {
        public Vector3 Sum;
        public int Count;
    }

    private static Dictionary<long, Vector3> BuildReferenceCells(Vector3[] reference, TemporalResidualSemantic3DOptions options, float voxel)
    {
        // Same ceiling-division sampling as the current cloud, capped by MaxReferencePoints.
        int step = Math.Max(1, (reference.Length + Math.Max(1, options.MaxReferencePoints) - 1) / Math.Max(1, options.MaxReferencePoints));
        var acc = new Dictionary<long, CellAccum>(Math.Min(reference.Length / step, 65536));
        for (int i = 0; i < reference.Length; i += step)
        {
            var p = reference[i];
            if (!IsUsablePoint(p, options))
                continue;
            long key = GridKey3D(p.X, p.Y, p.Z, voxel);
            // A missing key yields a zeroed struct; because the value is a struct copy it must be
            // written back after updating.
            acc.TryGetValue(key, out var cell);
            cell.Sum += p;
            cell.Count++;
            acc[key] = cell;
        }
        var cells = new Dictionary<long, Vector3>(acc.Count);
        foreach (var kv in acc)
        {
            if (kv.Value.Count > 0)
                cells[kv.Key] = kv.Value.Sum / kv.Value.Count;
        }
        return cells;
    }

    /// <summary>
    /// Scans the (2*searchCells+1)^3 block of cells around p and keeps the smallest squared
    /// distance to a centroid that is within maxDist2; returns false when none qualifies.
    /// </summary>
    private static bool TryNearest(Dictionary<long, Vector3> cells, Vector3 p, float voxel, int searchCells, float maxDist2, out float bestDist2)
    {
        bestDist2 = float.MaxValue;
        int ix = (int)MathF.Floor(p.X / voxel);
        int iy = (int)MathF.Floor(p.Y / voxel);
        int iz = (int)MathF.Floor(p.Z / voxel);
        for (int z = -searchCells; z <= searchCells; ++z)
        for (int y = -searchCells; y <= searchCells; ++y)
        for (int x = -searchCells; x <= searchCells; ++x)
        {
            long key = GridKey3D(ix + x, iy + y, iz + z);
            if (!cells.TryGetValue(key, out var q))
                continue;
            float d2 = (q - p).LengthSquared();
            if (d2 <= maxDist2 && d2 < bestDist2)
                bestDist2 = d2;
        }
        return bestDist2 < float.MaxValue;
    }

    private static float EstimateGroundZ(Vector3[] points, TemporalResidualSemantic3DOptions options)
    {
        // Samples about 1536 points so the sort stays small for large clouds.
        int step = Math.Max(1, points.Length / 1536);
        var zs = new List<float>(Math.Min(points.Length, 1536));
        for (int i = 0; i < points.Length; i += step)
        {
            var p = points[i];
            if (IsUsablePoint(p, options))
                zs.Add(p.Z);
        }
        if (zs.Count == 0)
            return 0.0f;
        zs.Sort();
        // The percentile is clamped to 0.02..0.45: with 1000 values and q 0.1 the index is
        // round(0.1*999) = 100.
        float q = options.GroundPercentile;
        if (q < 0.02f) q = 0.02f;
        if (q > 0.45f) q = 0.45f;
        int gi = (int)Math.Round(q * (zs.Count - 1));
        if (gi < 0) gi = 0;
        if (gi >= zs.Count) gi = zs.Count - 1;
        return zs[gi];
    }

    /// <summary>
    /// Usable means finite and with distance from the sensor origin between MinRangeMm and
    /// MaxRangeMm, compared squared.
    /// </summary>
    private static bool IsUsablePoint(Vector3 p, TemporalResidualSemantic3DOptions options)
    {
        if (!IsFinite(p))
            return false;
        float range2 = p.LengthSquared();
        return range2 >= options.MinRangeMm * options.MinRangeMm &&
               range2 <= options.MaxRangeMm * options.MaxRangeMm;
    }

    private static bool IsFinite(Vector3 p)
    {
        return !float.IsNaN(p.X) && !float.IsNaN(p.Y) && !float.IsNaN(p.Z) &&
               !float.IsInfinity(p.X) && !float.IsInfinity(p.Y) && !float.IsInfinity(p.Z);
    }

    private static long GridKey2D(float x, float y, float voxel)
    {
        int ix = (int)MathF.Floor(x / voxel);
        int iy = (int)MathF.Floor(y / voxel);
        return GridKey2D(ix, iy);
    }

    private static long GridKey2D(int x, int y)
    {
        // X fills the high 32 bits and Y, widened as unsigned, the low 32, so each integer pair
        // gets a distinct key.
        return ((long)x << 32) ^ (uint)y;
    }

    private static long GridKey3D(float x, float y, float z, float voxel)
    {
        int ix = (int)MathF.Floor(x / voxel);
        int iy = (int)MathF.Floor(y / voxel);
        int iz = (int)MathF.Floor(z / voxel);
        return GridKey3D(ix, iy, iz);
    }

    /// <summary>
    /// Each index is offset by 2^20 and masked to 21 bits, so indices from -2^20 to 2^20-1 map
    /// uniquely (about ±125.8 km at 120 mm voxels); indices beyond that wrap and share keys.
    /// </summary>
    private static long GridKey3D(int x, int y, int z)
    {
        const int offset = 1 << 20;
        long ux = (x + offset) & ((1L << 21) - 1);
        long uy = (y + offset) & ((1L << 21) - 1);
        long uz = (z + offset) & ((1L << 21) - 1);
        return (ux << 42) | (uy << 21) | uz;
    }

    /// <summary>
    /// NaN is treated as 0, which makes a ratio guard reject any non-zero count.
    /// </summary>
    private static float ClampRatio(float value)
    {
        if (float.IsNaN(value)) return 0.0f;
        if (value < 0.0f) return 0.0f;
        if (value > 1.0f) return 1.0f;
        return value;
    }

    private static float Clamp01(float value)
    {
        if (float.IsNaN(value)) return 0.0f;
        if (value < 0.0f) return 0.0f;
        if (value > 1.0f) return 1.0f;
        return value;
    }
}
