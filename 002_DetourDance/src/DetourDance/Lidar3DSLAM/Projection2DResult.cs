/*
 * Projection2DResult carries a projected 2D point set with parallel weight, label and confidence
 * arrays plus diagnostics. ProjectedLidarFrame attaches the 3D frame, preprocessing and projection
 * results to a LidarFrame, and its correction overrides skip base correction when source is null.
 */
using System;
using System.Numerics;
using DetourCore.CartDefinition.Lidar;

namespace DetourDance.Lidar3DSLAM;

public sealed class Projection2DResult
{
    public Vector2[] Points = Array.Empty<Vector2>();
    public float[] Weights = Array.Empty<float>();
    public CloudPointLabel[] Labels = Array.Empty<CloudPointLabel>();
    public float[] Confidence = Array.Empty<float>();

    public CloudPreprocessResult? Source;
    public int CandidatePoints;
    public int AngularBins;
    public float SpanXMm;
    public float SpanYMm;
    public bool UsedHorizontalFallback;
    public bool LowConfidence;
    public string Reason = "";
    public double ElapsedMs;
}

public sealed class ProjectedLidarFrame : LidarFrame
{
    public Lidar3DFrame? frame3d;
    public CloudPreprocessResult? preprocess;
    public Projection2DResult? projection;

    public override Vector2[] Correct(Tuple<float, float, float> lastDelta, Tuple<float, float, float> delta)
    {
        // Without a source the original points are stored as corrected and returned unchanged, or
        // an empty array when original is null.
        if (source == null)
            return corrected = original ?? Array.Empty<Vector2>();
        return base.Correct(lastDelta, delta);
    }

    public override Vector2[] CorrectReflex(Tuple<float, float, float> lastDelta, Tuple<float, float, float> delta)
    {
        if (source == null)
            return correctedReflex = originalReflex ?? Array.Empty<Vector2>();
        return base.CorrectReflex(lastDelta, delta);
    }
}
