/*
 * Holds the tuning values for a 2D lidar map locator and builds the matching LidarMap from them.
 * The attributes register the type under display names in three locales, with a default instance
 * name. CreateInstance creates the map bound to this settings object, logs the map's name and
 * file, and loads that file only when one is set.
 */
namespace DetourCore.LocatorTypes;

// a lidar map, but I still intend to use it singular.
[PosSettingsType(Name = "2D雷达地图", setting = typeof(LidarMapSettings), nameDefault = "mainmap")]
[CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "2D-LidarMap", locale = "en")]
[CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "2D-レーダーマップ", locale = "ja")]
public class LidarMapSettings : Locator.PosSettings
{
    [CartDefinition.NoEdit]
    public int mode;

    ///key frames in map speed up searching for similar frames.
    ///local map is not exactly a map
    // map stuffs.
    public float frame_kill_distance = 700;
    public float frame_distant = 6000;

    public int immediateNeighborMatch = 15;

    public double gcenter_distant = 999999;


    public bool addFrameIfNoFrameToReg = false;
    public bool regReflexOnHardCase = true;
    public float neighborMergeDistance = 3000;
    public int mapSaveInterval = 600;

    // error accumulation speed
    public float step_error_xy = 50;
    public float step_error_th = 1;

    public float baseErrorXY = 20;
    public float baseErrorTh = 2;

    // max thress holds (should larger than step variants)
    public float max_error_xy = 9999999;
    /// <summary>
    /// With these defaults both caps stay above their per-step and base values: 180 exceeds
    /// step_error_th (1) and baseErrorTh (2), and 9999999 exceeds step_error_xy (50) and
    /// baseErrorXY (20).
    /// </summary>
    public float max_error_th = 180;

    public int baseStep = 3;

    // something about thresholds.
    public double ScoreThres = 0.35;
    public double RScoreThres = 0.6;
    public double BScoreThres = 0.25;


    public double GregThres = 0.5;
    public int forceGRegStep = 1000;

    public float pointAmountRange = 3;
    public int minRegPoints = 30;


    public string filename;

    public double reflexDupThres = 500;

    public double reflexDistWndGreg = 200;

    public int reflexCanidatesGreg = 20;

    public bool hardCaseAllowPcRegIfManual = true;

    public bool hardCaseAllowPcRegFallback = true;

    
    public double recoverRejectionStdETh = 1;
    public double recoverRejectionStdXYh = 50;

    public int recoverRejectionNMatch = 3;

    public int exitHardRegionEquivalentLStep = 20;

    public bool regConnectedKF = false;
    public bool regNeighborKf = false;

    public bool loopOnlyOnAvailableRegion = false;

    public int regionSz = 333;
    public float mustAcceptThres = 0.7f;
    public bool allowRemoveIsolated = false;
    public double GregThresK = 0;


    public bool allowRelocalization = true;


    public bool logNoFrameToReg = false;

    public bool use_global_reg = true;

    public bool prefer_reflex_match = false;
    
    protected override Locator CreateInstance()
    {
        // The map keeps a reference to this same object, not a copy, so edits to these fields
        // after creation are seen by it.
        LidarMap lm = new LidarMap() { settings = this };
        // Logged before loading, so the message appears even if loading then fails.
        AppendDebug("Initializing LidarMap " + name + " in area " + filename);

        // With a null filename the map is returned without loading anything.
        if (filename is not null) lm.load(filename);
        return lm;
    }
}
