using System;
using System.Numerics;

namespace DetourDance.Lidar3DSLAM;

/// <summary>
/// A preprocessed 3D cloud (see <see cref="ICloudPreprocessor3D"/>): the points (mm, sensor frame)
/// with one label and one label confidence (0..1) each, and how many points got each label. Valid
/// points are every point not labelled Noise; Ground, VerticalStructure, StaticRef, Dynamic and
/// Movable share them out.
/// </summary>
public sealed class CloudPreprocessResult
{
    public Vector3[] Points = Array.Empty<Vector3>();
    public CloudPointLabel[] Labels = Array.Empty<CloudPointLabel>();
    public float[] Confidence = Array.Empty<float>();

    public int ValidCount;
    public int GroundCount;
    public int VerticalCount;
    public int StaticCount;
    public int DynamicCount;
    public int MovableCount;
    public double ElapsedMs;
}
