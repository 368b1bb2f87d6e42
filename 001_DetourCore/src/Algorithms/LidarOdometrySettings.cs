/*
 * Holds the tunable parameters of the 2D lidar odometry as public fields with defaults, and builds
 * the odometry that uses them. The attributes register the type under a display name, with English
 * and Japanese labels alongside it.
 */
using static CalvanexWeaverUtilities.Utilities.I18N;

namespace DetourCore.Algorithms;

[OdometrySettingType(Name = "2D激光", setting = typeof(LidarOdometrySettings))]
[DocumentTranslation(Name = "Lidar-2D", locale = "en")]
[DocumentTranslation(Name = "2Dレーザー", locale = "ja")]
public class LidarOdometrySettings : Odometry.OdometrySettings{

    /// <summary>
    /// Fields without an initializer start at the C# default: false for a bool, 0 for a number,
    /// null for a string.
    /// </summary>
    public bool preferDirectMap;
    public bool useFineCorrection;
    public float TC_restart_lvl;

    
    //debug settings
    public bool saveTrace = false;
    public bool resetOnReplayRewind = false;
    
    public int frameTracePassLimit;

    /// <summary>
    /// The new odometry gets this very object through lset, a reference and not a copy, so both
    /// share the same field values.
    /// </summary>
    protected override Odometry CreateInstance() {
        return new LidarOdometry(){lset =  this};
    }

    public string lidar = "frontlidar";
    public string correlatedMap = "mainmap";
    
    public float pointUpdateWnd = 500f;
    public float pointUpdateThetaWnd = 180f;
    
    /// <summary>
    /// 回溯窗口超过多少毫米远点切换
    /// </summary>
    public double switchingDist = 2000;
    /// <summary>
    /// reference最多点的个数
    /// </summary>
    public int refMaxPoints = 2048;

    public float pxy = 20;
    public float pth = 3;
    public double rc_interval = 0.2;
    public double rc_dist = 75;

    /// <summary>
    /// Holds several display items in one comma-separated string.
    /// </summary>
    public string dispSettings = "localmap,mask";

    public bool autoMask = true;
    public double xyDiffSigma = 50;
    public double thSigma = 3;

    public double mask_apply_dist = 200;
    public double mask_direction_clearance = 700;
    public double mask_trigger_dist = 150;
    public double mask_dist_fac = 0.02;

    public bool maskMovingObjects = true;

    /// <summary>
    /// The float literal widens to double, so the stored value is about 1.70000005 rather than
    /// exactly 1.7.
    /// </summary>
    public double mask_slit_th = 1.7f;
    public double mask_gen_ang_slit = 1;
    
    public double layerThickness = 130;
    public double lmapItersNFac = 1;
    public float stable_object_fac_thres = 0.3f;
    public int minPointsAmount = 20;
    public int minKeyframePointsN = 50;
    public double lidar_must_see_range = 8000;

    public int movingRegion_maxLstep = 20;
    public double add_point_min_dist = 30;
    public bool trim_on_unobserved = true;

    public float unobservedNoTrimFac = 3;

    public float angleConsiderConnectedToRefPoint = 3;

    public float reflex_merge_dist = 300;
    public float ScoreThres = 0.3f;
    public float GoodScore = 0.5f;
    public double reflexRipe = 2;

    public double localmapErrorXY = 70;
    public double localmapErrorTh = 3;
    public double switchInterval = 30;
    public string frameTraceDirectory = "";
    public float TC_predict_factor = 0.5f;
}
