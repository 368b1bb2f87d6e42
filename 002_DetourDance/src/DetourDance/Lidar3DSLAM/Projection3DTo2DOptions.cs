namespace DetourDance.Lidar3DSLAM;

/// <summary>How <see cref="Lidar3DProjection2DAdapter"/> turns a 3D lidar frame into a 2D scan. Lengths in mm.</summary>
public sealed class Projection3DTo2DOptions
{
    /// <summary>Edge of the 2D cells the projected points are merged in: one output point per occupied cell.</summary>
    public float ProjectionVoxelSizeMm { get; set; } = 200;
    /// <summary>Edge of the floor cells (columns) whose height span tells vertical structures.</summary>
    public float ColumnVoxelSizeMm { get; set; } = 350;
    /// <summary>Points at most this high above the estimated ground are ground.</summary>
    public float GroundClearanceMm { get; set; } = 220;
    /// <summary>A column stack of points spanning at least this height is a vertical structure.</summary>
    public float VerticalMinHeightSpanMm { get; set; } = 500;
    /// <summary>Most points of a projected scan.</summary>
    public int MaxProjectedPoints { get; set; } = 4096;
    /// <summary>A projected scan with fewer points is low-confidence.</summary>
    public int MinProjectedPoints { get; set; } = 80;
    /// <summary>
    /// With too few vertical-structure points, also project the static points in the sensor's
    /// own horizontal slice (as a planar lidar there would see them).
    /// </summary>
    public bool AllowHorizontalFallback { get; set; } = true;
}
