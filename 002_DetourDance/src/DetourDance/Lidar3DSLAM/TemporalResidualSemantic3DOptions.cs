namespace DetourDance.Lidar3DSLAM;

/// <summary>Tuning of <see cref="Lidar3DTemporalResidualSemantic.Label"/>. Lengths in mm.</summary>
public sealed class TemporalResidualSemantic3DOptions
{
    /// <summary>Edge of the reference cells (one centroid each); never below 120.</summary>
    public float ReferenceVoxelMm = 250;
    /// <summary>About this many reference points are sampled.</summary>
    public int MaxReferencePoints = 60000;
    /// <summary>About this many current points are examined.</summary>
    public int MaxCurrentPoints = 30000;
    /// <summary>A reference centroid farther than this counts as none (area unseen in the reference).</summary>
    public float SearchRadiusMm = 500;
    /// <summary>A point at least this far from the reference is a Movable candidate.</summary>
    public float MovableResidualMm = 150;
    /// <summary>A point at least this far from the reference is a Dynamic candidate.</summary>
    public float DynamicResidualMm = 300;
    /// <summary>Edge of the floor cells candidates are clustered in; never below 120.</summary>
    public float ClusterVoxelMm = 600;
    /// <summary>A cluster with fewer candidates is rejected.</summary>
    public int MinClusterPoints = 8;
    /// <summary>A cluster wider than this along X or Y is rejected.</summary>
    public float MaxClusterSpanMm = 1500;
    /// <summary>More candidates than this share of the current points rejects the whole labelling.</summary>
    public float MaxCandidateRatio = 0.3f;
    /// <summary>More labelled points than this share of the current points rejects the whole labelling.</summary>
    public float MaxLabeledRatio = 0.25f;
    /// <summary>Height percentile of the current cloud taken as the ground (clamped to 0.02..0.45).</summary>
    public float GroundPercentile = 0.1f;
    /// <summary>Current points at most this high above the ground are left alone.</summary>
    public float GroundClearanceMm = 200;
    /// <summary>Points nearer the sensor than this are not used.</summary>
    public float MinRangeMm = 300;
    /// <summary>Points farther from the sensor than this are not used.</summary>
    public float MaxRangeMm = 50000;
}

/// <summary>What <see cref="Lidar3DTemporalResidualSemantic.Label"/> found: a label and a confidence per current point.</summary>
public sealed class TemporalResidualSemantic3DResult
{
    public int InputCount;
    public int ReferenceCount;
    public int CandidateCount;
    public int AcceptedClusters;
    public int RejectedClusters;
    public int DynamicCount;
    public int MovableCount;
    public CloudPointLabel[] Labels = System.Array.Empty<CloudPointLabel>();
    public float[] Confidence = System.Array.Empty<float>();
    /// <summary>True when the labelling was refused as a whole; Reason says why.</summary>
    public bool Rejected;
    public string Reason = "";
    public double ElapsedMs;
}
