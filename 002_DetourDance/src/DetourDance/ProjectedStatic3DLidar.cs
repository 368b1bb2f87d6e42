/*
 * Exposes a 3D lidar from the layout as a 2D lidar by projecting each of its captures onto the
 * plane. InitReadLidar resolves the named Lidar3D and keeps its status, whose notify monitor and
 * lastCapture drive reading. ReadLidar blocks until notify is pulsed, projects the latest capture
 * through a Lidar3DProjection2DAdapter built from the current fields, and copies timing, point
 * count, confidence and label counts into the status. If the source is still unresolved when a
 * frame is read, it is resolved then.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Threading;
using DetourCore;
using DetourCore.Misc;
using static DetourCore.Configuration;
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.Lidar;
using static DetourCore.CartDefinition.LayoutDefinition;
using LessokajiProtect;
using static LessokajiWeaverUtilities.Utilities.I18N;

namespace DetourDance;

[Feature(name = "3d-lidar-support")] [DetourCore.CartDefinition.LayoutDefinition.ComponentType(Name = "三维静态投影2D雷达")] [DocumentTranslation(locale = "en", Name = "Static 3D Projected 2D Lidar")]
public class ProjectedStatic3DLidar : Lidar2D
{
    /// <summary>
    /// Status of the source 3D lidar; null until InitReadLidar runs.
    /// </summary>
    private Lidar3D.Lidar3DStat source3d;

    /// <summary>
    /// Rebuilt for every frame, so field changes take effect on the next capture.
    /// </summary>
    private DetourDance.Lidar3DSLAM.Lidar3DProjection2DAdapter adapter;
    
    private ProjectedStatic3DLidarStat stat => (ProjectedStatic3DLidarStat)status;

    public class ProjectedStatic3DLidarStat : Lidar2DStat
    {
        [StatusMember(Name = "投影预处理时间")]
        [DocumentTranslation(locale = "en", Name = "Projection preprocessing time")]
        public double preprocessMs;

        [StatusMember(Name = "投影时间")]
        [DocumentTranslation(locale = "en", Name = "Projection time")]
        public double projectMs;

        [StatusMember(Name = "投影点数")]
        [DocumentTranslation(locale = "en", Name = "Projected points")]
        public int projectedPoints;

        [StatusMember(Name = "低置信")]
        [DocumentTranslation(locale = "en", Name = "Low confidence")]
        public bool lowConfidence;

        [StatusMember(Name = "标签统计")]
        [DocumentTranslation(locale = "en", Name = "Label statistics")]
        public string labels = "/";
    }

    public override ComponentStat status { get; set; } = new ProjectedStatic3DLidarStat();

    /// <summary>
    /// Must name a Lidar3D component in the layout, or InitReadLidar throws.
    /// </summary>
    [FieldMember(Description = "实际雷达名称")] [DocumentTranslation(locale = "en", Description = "Actual radar name")]
    public string lidar3dName = "noname";

    [FieldMember(Description = "投影占用格尺寸")] [DocumentTranslation(locale = "en", Description = "Projection occupied grid size")]
    public float projectionVoxelSizeMm = 200;

    [FieldMember(Description = "列统计占用格尺寸")] [DocumentTranslation(locale = "en", Description = "Column statistics occupied grid size")]
    public float columnVoxelSizeMm = 350;

    [FieldMember(Description = "地面过滤高度")] [DocumentTranslation(locale = "en", Description = "Ground filter height")]
    public float groundClearanceMm = 220;

    [FieldMember(Description = "垂直结构最小高度")] [DocumentTranslation(locale = "en", Description = "Minimum vertical structure height")]
    public float verticalMinHeightSpanMm = 500;

    /// <summary>
    /// Raised to at least 100 in BuildOptions.
    /// </summary>
    [FieldMember(Description = "最多输出点数")] [DocumentTranslation(locale = "en", Description = "Maximum output points")]
    public int maxProjectedPoints = 4096;

    /// <summary>
    /// Raised to at least 10 in BuildOptions.
    /// </summary>
    [FieldMember(Description = "最少可信点数")] [DocumentTranslation(locale = "en", Description = "Minimum trusted points")]
    public int minProjectedPoints = 80;

    [FieldMember(Description = "允许平面回退")] [DocumentTranslation(locale = "en", Description = "Allow planar fallback")]
    public bool allowHorizontalFallback = true;

    /// <summary>
    /// Throws when the named component is missing or is not a Lidar3D, and turns off the inherited
    /// bilateral filter and normalization flags for this component.
    /// </summary>
    public override void InitReadLidar()
    {
        var comp = Configuration.conf.layout.FindByName(lidar3dName);
        if (comp == null) throw new Exception($"projected 3d lidar {name} depends on {lidar3dName} but it does not exist");
        if (comp is not Lidar3D lidar3d) throw new Exception($"layout contains {lidar3dName} but it is not a 3d lidar");
        
        useBilateralFilter = false;
        useNormalization = false;
        source3d = lidar3d.GetStatus<Lidar3D.Lidar3DStat>();

        adapter = new DetourDance.Lidar3DSLAM.Lidar3DProjection2DAdapter(BuildOptions());
    }

    [LicenseOrBlock]
    public override LidarFrame ReadLidar()
    {
        return ProjectNextFrame();
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private LidarFrame ProjectNextFrame()
    {
        if (source3d == null) InitReadLidar();

        // Each call returns only after the source pulses notify; Monitor.Wait has no timeout here,
        // so without a pulse the thread blocks indefinitely.
        lock (source3d!.notify)
        {
            Monitor.Wait(source3d.notify);
        }

        var frame = source3d.lastCapture;
        
        // With no capture yet, returns an empty frame with counter 0.
        if(frame == null) return new LidarFrame() {raw = Array.Empty<RawLidar>() , counter = 0};

        adapter = new DetourDance.Lidar3DSLAM.Lidar3DProjection2DAdapter(BuildOptions());
        var f = adapter!.ProjectFrame(frame);
        // Stamps this component as the frame's source.
        f.source = this;
        
        stat.preprocessMs = f.preprocess?.ElapsedMs ?? 0;
        stat.projectMs = f.projection?.ElapsedMs ?? 0;
        stat.projectedPoints = f.original?.Length ?? 0;
        // Reported as low confidence when the projection produced no result object.
        stat.lowConfidence = f.projection?.LowConfidence ?? true;
        // The dyn figure adds the dynamic and movable counts.
        stat.labels = f.preprocess == null
            ? "/"
            : $"valid={f.preprocess.ValidCount}, ground={f.preprocess.GroundCount}, vertical={f.preprocess.VerticalCount}, static={f.preprocess.StaticCount}, dyn={f.preprocess.DynamicCount + f.preprocess.MovableCount}";

        return f;
    }

    /// <summary>
    /// Maps fields one to one onto the options, raising the point limits to floors of 100 and 10,
    /// so maxProjectedPoints 50 becomes 100.
    /// </summary>
    private DetourDance.Lidar3DSLAM.Projection3DTo2DOptions BuildOptions()
    {
        return new DetourDance.Lidar3DSLAM.Projection3DTo2DOptions()
        {
            ProjectionVoxelSizeMm = projectionVoxelSizeMm,
            ColumnVoxelSizeMm = columnVoxelSizeMm,
            GroundClearanceMm = groundClearanceMm,
            VerticalMinHeightSpanMm = verticalMinHeightSpanMm,
            MaxProjectedPoints = Math.Max(100, maxProjectedPoints),
            MinProjectedPoints = Math.Max(10, minProjectedPoints),
            AllowHorizontalFallback = allowHorizontalFallback,
        };
    }
}
