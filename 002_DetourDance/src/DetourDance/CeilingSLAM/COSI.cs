using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using DetourCore;
using DetourCore.Debug;
using DetourCore.Display;
using DetourCore.Display.Painter;
using DetourCore.FRP;
using DetourCore.Math;
using DetourCore.Odometry;
using DetourCore.Synchronization;
using DetourCore.UtilsCs;
using DetourCore.UtilsCs.Icp;
using DetourCore.Workers;
using MoreLinq;
using DetourCore.QuickSetting;
using LessokajiWeaverUtilities.Utilities;

namespace DetourDance.CeilingSLAM;

/// <summary>
/// Holds a weight and a seed point. Both fields are public and mutable, and since this is a class,
/// instances are shared by reference.
/// </summary>
class COSI
{
    /// <summary>
    /// 分量权重，决定自身地图质量
    /// </summary>
    public float w;
    /// <summary>
    /// Vector2 is a struct, so copying seed gives an independent value.
    /// </summary>
    public Vector2 seed;
}
