/*
 * Holds a float weight and a 2D seed point; the existing comment ties the weight to the quality of
 * its own map.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using DetourCore;
using DetourCore.Debug;
using static DetourCore.Odometry;
using MoreLinq;
using LessokajiWeaverUtilities.Utilities;

namespace DetourDance.CeilingSLAM;

class COSI
{
    /// <summary>
    /// 分量权重，决定自身地图质量
    /// </summary>
    public float w;
    public Vector2 seed;
}
