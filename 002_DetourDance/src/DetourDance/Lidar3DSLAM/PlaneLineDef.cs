using System.Numerics;

namespace DetourDance.Lidar3DSLAM;

/// <summary>
/// A planar patch (surfel) of a 3D map: centre xyz (mm), unit normal lmn, radius (mm) of the
/// patch around its centre and weight w (how much evidence backs it).
/// </summary>
public struct PlaneDef
{
    public Vector3 xyz;
    public Vector3 lmn;
    public float radius;
    public float w;
}

/// <summary>A line feature of a 3D map: a point xyz (mm) on it, unit direction lmn and weight w.</summary>
public struct LineDef
{
    public Vector3 xyz;
    public Vector3 lmn;
    public float w;
}
