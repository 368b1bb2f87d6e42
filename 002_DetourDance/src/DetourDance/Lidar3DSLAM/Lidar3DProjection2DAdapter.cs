using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using DetourCore.CartDefinition.Lidar;

namespace DetourDance.Lidar3DSLAM;

/// <summary>
/// Turns a 3D lidar frame into a 2D lidar frame of its static structure: the cloud is
/// preprocessed (labelled), the vertical structures (walls, pillars, shelves) are projected onto
/// the floor plane and thinned to one point per projection cell, and the result becomes a
/// <see cref="ProjectedLidarFrame"/> with its readings in the sensor frame.
/// </summary>
public class Lidar3DProjection2DAdapter : ICloudPreprocessor3D, IProjection3DTo2D
{
    /// <summary>Height percentile of the valid points taken as the ground level.</summary>
    const float GroundPercentile = 0.05f;

    readonly Projection3DTo2DOptions options;

    public Lidar3DProjection2DAdapter(Projection3DTo2DOptions options)
    {
        this.options = options ?? new Projection3DTo2DOptions();
    }

    /// <summary>
    /// Preprocesses the frame's corrected points (its raw points when it has none; points whose
    /// rawOK is 0 or missing are noise), projects them and returns the 2D frame, with the 3D
    /// frame's counter and time.
    /// </summary>
    public ProjectedLidarFrame ProjectFrame(Lidar3DFrame frame)
    {
        var pts = frame.corrected ?? frame.rawXYZ ?? Array.Empty<Vector3>();
        var labels = new CloudPointLabel[pts.Length];
        for (int i = 0; i < pts.Length; i++)
            if (frame.rawOK == null || i >= frame.rawOK.Length || frame.rawOK[i] == 0)
                labels[i] = CloudPointLabel.Noise;

        var f = (ProjectedLidarFrame)ToLidarFrame(Project(Preprocess(pts, labels)), frame.counter);
        f.frame3d = frame;
        f.st_time = frame.st_time;
        return f;
    }

    /// <summary>
    /// Labels every point. A point that is not finite or lies at the sensor, or that comes in
    /// labelled Noise, is Noise; one that comes in Dynamic or Movable keeps that label and its
    /// given confidence. Of the rest, points at most GroundClearanceMm above the ground level
    /// (a low percentile of the heights) are Ground. The others are sorted into columns of
    /// ColumnVoxelSizeMm on the floor; within a column, points whose heights follow one another
    /// with gaps of at most a column edge form a stack, and a stack spanning at least
    /// VerticalMinHeightSpanMm is VerticalStructure. Everything left is StaticRef. Labels set
    /// here have confidence 1; a given confidence defaults to 1.
    /// </summary>
    public CloudPreprocessResult Preprocess(Vector3[] points, CloudPointLabel[] labels = null, float[] confidence = null)
    {
        var sw = Stopwatch.StartNew();
        points ??= Array.Empty<Vector3>();
        int n = points.Length;
        var res = new CloudPreprocessResult
        {
            Points = points, Labels = new CloudPointLabel[n], Confidence = new float[n],
        };

        var free = new List<int>(n);
        for (int i = 0; i < n; i++)
        {
            var p = points[i];
            var given = labels != null && i < labels.Length ? labels[i] : CloudPointLabel.Unknown;
            res.Confidence[i] = confidence != null && i < confidence.Length ? confidence[i] : 1;
            if (!Finite(p) || p.LengthSquared() < 1 || given == CloudPointLabel.Noise)
            {
                res.Labels[i] = CloudPointLabel.Noise;
                if (given != CloudPointLabel.Noise) res.Confidence[i] = 1;
                continue;
            }
            res.ValidCount++;
            if (given is CloudPointLabel.Dynamic or CloudPointLabel.Movable)
            {
                res.Labels[i] = given;
                if (given == CloudPointLabel.Dynamic) res.DynamicCount++;
                else res.MovableCount++;
                continue;
            }
            res.Confidence[i] = 1;
            free.Add(i);
        }

        float ground = GroundLevel(points, free);
        var columns = new Dictionary<(int, int), List<int>>();
        float colSz = Math.Max(1, options.ColumnVoxelSizeMm);
        foreach (var i in free)
        {
            var p = points[i];
            if (p.Z - ground <= options.GroundClearanceMm)
            {
                res.Labels[i] = CloudPointLabel.Ground;
                res.GroundCount++;
                continue;
            }
            var key = ((int)MathF.Floor(p.X / colSz), (int)MathF.Floor(p.Y / colSz));
            if (!columns.TryGetValue(key, out var col))
                columns[key] = col = new List<int>();
            col.Add(i);
        }

        foreach (var col in columns.Values)
        {
            col.Sort((a, b) => points[a].Z.CompareTo(points[b].Z));
            int start = 0;
            for (int k = 1; k <= col.Count; k++)
            {
                if (k < col.Count && points[col[k]].Z - points[col[k - 1]].Z <= colSz) continue;
                // col[start..k) is one stack of heights without a gap wider than a column edge.
                bool vertical = points[col[k - 1]].Z - points[col[start]].Z >= options.VerticalMinHeightSpanMm;
                for (int j = start; j < k; j++)
                    res.Labels[col[j]] = vertical ? CloudPointLabel.VerticalStructure : CloudPointLabel.StaticRef;
                if (vertical) res.VerticalCount += k - start;
                else res.StaticCount += k - start;
                start = k;
            }
        }

        res.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return res;
    }

    /// <summary>
    /// Projects the VerticalStructure points onto the floor plane and merges them into cells of
    /// ProjectionVoxelSizeMm, one point (the centroid) per occupied cell, weighted by its number
    /// of 3D points, with their mean confidence. When that gives fewer than MinProjectedPoints
    /// and AllowHorizontalFallback is set, the StaticRef points within one projection cell of
    /// the sensor's height are projected as well. The points are ordered by bearing and, past
    /// MaxProjectedPoints, thinned evenly along it. Fewer than MinProjectedPoints make the
    /// result low-confidence.
    /// </summary>
    public Projection2DResult Project(CloudPreprocessResult cloud)
    {
        var sw = Stopwatch.StartNew();
        var res = new Projection2DResult { Source = cloud };
        if (cloud == null)
        {
            res.LowConfidence = true;
            res.Reason = "no cloud";
            res.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return res;
        }

        float voxel = Math.Max(1, options.ProjectionVoxelSizeMm);
        var cells = new Dictionary<(int, int), (Vector2 sum, int n, float conf, bool vertical)>();
        void Add(int i, bool vertical)
        {
            var p = cloud.Points[i];
            var key = ((int)MathF.Floor(p.X / voxel), (int)MathF.Floor(p.Y / voxel));
            cells.TryGetValue(key, out var c);
            c.sum += new Vector2(p.X, p.Y);
            c.n++;
            c.conf += i < cloud.Confidence.Length ? cloud.Confidence[i] : 1;
            c.vertical |= vertical;
            cells[key] = c;
            res.CandidatePoints++;
        }

        int count = Math.Min(cloud.Points.Length, cloud.Labels.Length);
        for (int i = 0; i < count; i++)
            if (cloud.Labels[i] == CloudPointLabel.VerticalStructure)
                Add(i, true);

        if (cells.Count < options.MinProjectedPoints && options.AllowHorizontalFallback)
        {
            res.UsedHorizontalFallback = true;
            for (int i = 0; i < count; i++)
                if (cloud.Labels[i] == CloudPointLabel.StaticRef && MathF.Abs(cloud.Points[i].Z) <= voxel)
                    Add(i, false);
        }

        var merged = cells.Values
            .Select(c => (p: c.sum / c.n, w: (float)c.n, conf: c.conf / c.n,
                label: c.vertical ? CloudPointLabel.VerticalStructure : CloudPointLabel.StaticRef))
            .OrderBy(c => MathF.Atan2(c.p.Y, c.p.X)).ToArray();
        int max = Math.Max(1, options.MaxProjectedPoints);
        if (merged.Length > max)
            merged = Enumerable.Range(0, max).Select(k => merged[(int)((long)k * merged.Length / max)]).ToArray();

        res.Points = merged.Select(c => c.p).ToArray();
        res.Weights = merged.Select(c => c.w).ToArray();
        res.Confidence = merged.Select(c => c.conf).ToArray();
        res.Labels = merged.Select(c => c.label).ToArray();
        res.AngularBins = res.Points.Select(p => (int)MathF.Floor(MathF.Atan2(p.Y, p.X) * 180 / MathF.PI)).Distinct().Count();
        if (res.Points.Length > 0)
        {
            res.SpanXMm = res.Points.Max(p => p.X) - res.Points.Min(p => p.X);
            res.SpanYMm = res.Points.Max(p => p.Y) - res.Points.Min(p => p.Y);
        }

        res.LowConfidence = res.Points.Length < options.MinProjectedPoints;
        var reasons = new List<string>();
        if (res.UsedHorizontalFallback) reasons.Add("horizontal fallback");
        if (res.LowConfidence) reasons.Add($"{res.Points.Length} projected points, fewer than {options.MinProjectedPoints}");
        res.Reason = string.Join("; ", reasons);
        res.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return res;
    }

    /// <summary>
    /// The projection as a 2D lidar frame: original holds the points (mm, sensor frame), raw the
    /// matching readings (bearing in degrees, distance in mm).
    /// </summary>
    public LidarFrame ToLidarFrame(Projection2DResult projection, long counter = 0)
    {
        var pts = projection?.Points ?? Array.Empty<Vector2>();
        return new ProjectedLidarFrame
        {
            counter = counter,
            original = pts.ToArray(),
            raw = pts.Select(p => new Lidar2D.RawLidar { th = MathF.Atan2(p.Y, p.X) * 180 / MathF.PI, d = p.Length() }).ToArray(),
            projection = projection,
            preprocess = projection?.Source,
        };
    }

    /// <summary>The GroundPercentile height of the points listed (0 with none), from at most about 4096 of them.</summary>
    static float GroundLevel(Vector3[] points, List<int> idx)
    {
        if (idx.Count == 0) return 0;
        int step = Math.Max(1, idx.Count / 4096);
        var zs = new List<float>();
        for (int k = 0; k < idx.Count; k += step)
            zs.Add(points[idx[k]].Z);
        zs.Sort();
        return zs[(int)Math.Round(GroundPercentile * (zs.Count - 1))];
    }

    static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
}
