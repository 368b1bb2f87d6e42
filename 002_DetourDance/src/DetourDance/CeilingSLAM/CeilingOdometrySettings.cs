/*
 * Holds the settings for the RGB-D ceiling navigation odometry and also builds that odometry. The
 * class attribute registers it as an odometry settings type. CreateInstance returns a
 * CeilingOdometry whose cset refers to this same object, so the odometry reads its parameters from
 * here. The fields fall into groups: the camera and map it is tied to, a demo switch with
 * parameters for the demo ceiling map, height and edge-extraction thresholds, a downsampling grid
 * size, a cap on points fed to RANSAC, and distance and score thresholds for switching. Fields
 * marked with FieldMember carry a Chinese description plus an English DocumentTranslation; the
 * rest carry neither.
 */
using DetourCore;
using DetourCore.CartDefinition;
using static DetourCore.Odometry;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Numerics;
using static LessokajiWeaverUtilities.Utilities.I18N;

namespace DetourDance.CeilingSLAM;

/// <summary>
/// Registration attribute that pairs the Chinese display name with this settings type; the
/// DocumentTranslation below gives the English name for the "en" locale.
/// </summary>
[OdometrySettingType(Name = "RGBD相机天花板导航", setting = typeof(CeilingOdometrySettings))]
[DocumentTranslation(Name = "RGBD Ceiling Navigation", locale = "en")]
public class CeilingOdometrySettings : OdometrySettings
{
    /// <summary>
    /// Overrides the base factory hook. cset is set to this object rather than to copies of its
    /// values, so edits made to the fields after creation are visible to the instance through cset.
    /// </summary>
    protected override Odometry CreateInstance()
    {
        // The object initializer assigns cset only after the constructor has run, so the
        // CeilingOdometry constructor cannot yet see these settings.
        return new CeilingOdometry
        {
            cset = this
        };
    }
    /// <summary>
    /// 相机
    /// </summary>
    public string camera = "ceilcam";
    /// <summary>
    /// 对应地图
    /// </summary>
    public string correlatedMap = "ceilmap";
    /// <summary>
    /// 演示模式
    /// </summary>
    public bool demo = true;
    // ---------------------------------------- 演示地图 ----------------------------------------
    [FieldMember(Description = "演示天花板局部区域尺寸")]
    [DocumentTranslation(Description = "Demo Ceiling Region Size", locale = "en")]
    public float demoRegionSize = 300;
    [FieldMember(Description = "演示天花板低位绘制高度带")]
    [DocumentTranslation(Description = "Demo Ceiling Low Paint Band", locale = "en")]
    public float demoRegionPaintBand = 200;
    [FieldMember(Description = "演示天花板区域最小高度差")]
    [DocumentTranslation(Description = "Demo Ceiling Region Min Height Diff", locale = "en")]
    public float demoRegionMinDiff = 300;
    /// <summary>
    /// The default cell size of 1000 is larger than both demoRegionSize and demoRegionMinDiff,
    /// which are each 300 by default.
    /// </summary>
    [FieldMember(Description = "演示天花板地图格子尺寸")]
    [DocumentTranslation(Description = "Demo Ceiling Map Cell Size", locale = "en")]
    public float demoMapCellSize = 1000;
    [FieldMember(Description = "演示天花板高度颜色周期")]
    [DocumentTranslation(Description = "Demo Ceiling Height Color Cycle", locale = "en")]
    public float demoHeightColorCycle = 3000;
    [FieldMember(Description = "演示天花板绘制点尺寸")]
    [DocumentTranslation(Description = "Demo Ceiling Paint Dot Size", locale = "en")]
    public float demoPaintDotSize = 3;
    /// <summary>
    /// The Ms suffix marks milliseconds, so the default of 10000 is ten seconds; it is a double,
    /// while the other demo sizes are floats.
    /// </summary>
    [FieldMember(Description = "演示天花板格子消失时间")]
    [DocumentTranslation(Description = "Demo Ceiling Cell Timeout", locale = "en")]
    public double demoVoxelTimeoutMs = 10000;
    /// <summary>
    /// 被认为静止的距离
    /// </summary>
    public double switchingDist = 500;
    /// <summary>
    /// 最小高度
    /// </summary>
    [FieldMember(Description = "最小高度")]
    [DocumentTranslation(Description = "Minimum Height", locale = "en")]
    public float minZ = 1000;
    /// <summary>
    /// 边缘高值
    /// </summary>
    [FieldMember(Description = "边缘高值")]
    [DocumentTranslation(Description = "Edge High Value", locale = "en")]
    public float edgeValThres = 1000;
    /// <summary>
    /// 边缘最大值
    /// </summary>
    [FieldMember(Description = "边缘最大值")]
    [DocumentTranslation(Description = "Edge Maximum Value", locale = "en")]
    public float edgeMinDiff = 500;
    /// <summary>
    /// 降采样格子大小
    /// </summary>
    [FieldMember(Description = "降采样格子大小")]
    [DocumentTranslation(Description = "Grid Size", locale = "en")]
    public double gridSz = 30;
    /// <summary>
    /// 最矮结构
    /// </summary>
    [FieldMember(Description = "最矮结构")]
    [DocumentTranslation(Description = "Minimum Wall Height", locale = "en")]
    public double minWall = 100;
    /// <summary>
    /// An integer with no summary or attribute, so unlike its attributed neighbours it carries no
    /// description or translation; its default is 5.
    /// </summary>
    public int padding = 5;
    /// <summary>
    /// 做 RANSAC 的最大的点量，越大精度越高，但越消耗计算力。应保证大于4 
    /// </summary>
    public int maxpoint = 1024;
    /// <summary>
    /// 边缘支撑窗口
    /// </summary>
    [FieldMember(Description = "边缘支撑窗口")]
    [DocumentTranslation(Description = "Edge Support Window", locale = "en")]
    public int edgeSupportWindow = 5;

    /// <summary>
    /// 有效点最小支撑
    /// </summary>
    [FieldMember(Description = "有效点最小支撑")]
    [DocumentTranslation(Description = "Valid Point Min Support", locale = "en")]
    public int edgeMinSupport = 8;

    /// <summary>
    /// 边缘最小支撑
    /// </summary>
    [FieldMember(Description = "边缘最小支撑")]
    [DocumentTranslation(Description = "Edge Min Support", locale = "en")]
    public int edgeMinEdgeSupport = 12;

    /// <summary>
    /// 有效连通域最小面积
    /// </summary>
    [FieldMember(Description = "有效连通域最小面积")]
    [DocumentTranslation(Description = "Valid Component Min Area", locale = "en")]
    public int edgeMinValidArea = 80;
    /// <summary>
    /// 高度平滑核
    /// </summary>
    [FieldMember(Description = "高度平滑核")]
    [DocumentTranslation(Description = "Height Smoothing Kernel", locale = "en")]
    public int edgeSmoothKernel = 5;

    /// <summary>
    /// 高度残差权重
    /// </summary>
    [FieldMember(Description = "高度残差权重")]
    [DocumentTranslation(Description = "Height Residual Weight", locale = "en")]
    public float edgeResidualWeight = 1.5f;
    /// <summary>
    /// 灰度梯度权重
    /// </summary>
    [FieldMember(Description = "灰度梯度权重")]
    [DocumentTranslation(Description = "Intensity Gradient Weight", locale = "en")]
    public float edgeIntensityWeight = 0.08f;

    /// <summary>
    /// 强边缘分位
    /// </summary>
    [FieldMember(Description = "强边缘分位")]
    [DocumentTranslation(Description = "Strong Edge Percentile", locale = "en")]
    public float edgeHighPercentile = 95;

    /// <summary>
    /// 弱边缘比例
    /// </summary>
    [FieldMember(Description = "弱边缘比例")]
    [DocumentTranslation(Description = "Weak Edge Ratio", locale = "en")]
    public float edgeLowRatio = 0.42f;
    /// <summary>
    /// 强边缘下限
    /// </summary>
    [FieldMember(Description = "强边缘下限")]
    [DocumentTranslation(Description = "Strong Edge Floor", locale = "en")]
    public float edgeHighFloor = 55;

    /// <summary>
    /// 边缘连通域最小面积
    /// </summary>
    [FieldMember(Description = "边缘连通域最小面积")]
    [DocumentTranslation(Description = "Edge Component Min Area", locale = "en")]
    public int edgeMinComponentArea = 18;

    /// <summary>
    /// 细化边缘最小面积
    /// </summary>
    [FieldMember(Description = "细化边缘最小面积")]
    [DocumentTranslation(Description = "Thinned Edge Min Area", locale = "en")]
    public int edgeMinThinArea = 10;
    /// <summary>
    /// 移动看作旋转的距离阈值
    /// </summary>
    public double minSwitchingDist = 100;
    /// <summary>
    /// A boolean that defaults to true and has no summary or attribute. It sits between
    /// minSwitchingDist (100) and switchingScore (0.65), which together with switchingDist (500)
    /// above are the other switching thresholds.
    /// </summary>
    public bool switchOnRot = true;
    /// <summary>
    /// 判断为移动的匹配分数阈值
    /// </summary>
    public double switchingScore = 0.65;

    /// <summary>
    /// 边缘高值
    /// </summary>
    [FieldMember(Description = "边缘高值")]
    [DocumentTranslation(Description = "Edge High Value", locale = "en")]
    public float rippleFilterZ = 500;
}
