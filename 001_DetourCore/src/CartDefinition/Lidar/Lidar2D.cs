using System.Numerics;
using DetourCore.Types;
using static DetourCore.CartDefinition.LayoutDefinition;

namespace DetourCore.CartDefinition.Lidar
{
    /// <summary>One range reading of a 2D lidar: distance d (mm) at bearing th (degrees) in the sensor frame.</summary>
    public struct RawLidar
    {
        public float th;
        public float d;
        public float intensity;
    }

    /// <summary>
    /// A 2D lidar scan: the raw readings, the points in mm in the sensor frame (original), and the
    /// motion-corrected points.
    /// </summary>
    public class LidarFrame : Frame
    {
        public Lidar2D source;
        public RawLidar[] raw;
        public Vector2[] original;
        public Vector2[] corrected;
        public Vector2[] originalReflex = Array.Empty<Vector2>();
        public Vector2[] correctedReflex = Array.Empty<Vector2>();
    }

    public class Lidar2DStat : ComponentStat
    {
        [StatusMember(Name = "状态")]
        public string status = "未开始捕获";
        [StatusMember(Name = "雷达帧号")]
        public long lidar_tick;
        [StatusMember(Name = "帧间隔ms")]
        public double interval;
        [StatusMember(Name = "有效点数")]
        public int validPoints;
        public LidarFrame lastCapture;
        public object notify = new();
        public Thread th;
    }

    [ComponentType(Name = "2D雷达")]
    [LessokajiWeaverUtilities.Utilities.I18N.DocumentTranslation(locale = "en", Name = "2D Lidar")]
    public class Lidar2D : Component
    {
        public override ComponentStat status { get; set; } = new Lidar2DStat();

        public bool useBilateralFilter = true;
        public bool useNormalization = true;
    }
}
