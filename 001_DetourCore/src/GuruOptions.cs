/*
 * Holds tuning switches and numeric parameters as public mutable fields with inline defaults; the
 * class has no methods, so its values are read and written directly on an instance.
 */
namespace DetourCore
{
    public class GuruOptions
    {
        /// <summary>
        /// Fast mode is off by default; ICPFastIterFac is a separate factor kept next to the
        /// switch.
        /// </summary>
        public bool ICPUseFastMode = false;
        public float ICPFastIterFac = 0.8f;
        /// <summary>
        /// Minimum number of ICP iterations before early termination is allowed in 2D ICP.
        /// </summary>
        public int ICP2DMinIter = 5;
        /// <summary>
        /// Maximum number of ICP iterations in 2D ICP.
        /// </summary>
        public int ICP2DMaxIter = 16;
        /// <summary>
        /// Yaw search on turn is off by default, while ripple equalization is on.
        /// </summary>
        public bool ICP2DYawSearchOnTurn = false;
        public bool RippleEnableEqualize = true;
        public int Lidar2dMapMaxIter = 50;
        public int phaseLockLvl = 3;
        public float rotMapProjectionLength = 500;
        public float gicp_p2pfac = 0.02f;
        /// <summary>
        /// Threshold for detecting surfaces from the 3D LiDar.
        /// </summary>
        public float extractPlaneThresE = 700;
        public double lo3dlineWeightScale = 0.3;
        public float inputScale = 1f;
        public float Lidar2DRippleDistDecay = 15000;
        public float Lidar2DRippleScale = 1f;
        public int SI2DRectSmall = 130;
        public int SI2DRectBig = 600;
        public float SI2DFar = 10000;
        /// <summary>
        /// 4194304 is 2^22 and SpatialIndex1StageCache's 1048576 is 2^20, so the two-stage default
        /// is four times the one-stage one.
        /// </summary>
        public int SpatialIndex2StageCache = 4194304;
        public int SpatialIndex1StageCache = 1048576;
        public double TCVarMax = 1600;
        public int TCMaxBadEdges = 3;
        public double TCKalmanUseCurrentFac = 0.2;
        public bool debugReg2D = true;
        public string shadowRegCore = "";
        public int shadowRegCoreDepth = 8;
        /// <summary>
        /// Fields without an initializer, such as debugcpugtex, shadowRegCoreCrop,
        /// TCInterconnectType, GOAllowSO3 and defaultDebugLvl, start at the language defaults false
        /// or 0.
        /// </summary>
        public bool debugcpugtex;
        public bool shadowRegCoreCrop;
        public int TCInterconnectType;
        public bool TCAutoCaliberation = false;
        public bool dumpCriticalData = false;
        public bool dumpLocation = false;
        public float ICP2dReflexWeightTranslateFac = 3f; 
        public float ICP2dReflexTranslationPortion = 0.3f;
        public int logKeepDays = 7;
        public bool GOAllowSO3;
        /// <summary>
        /// SO3 is allowed by default for TC but not for GO, whose field keeps the default false.
        /// </summary>
        public bool TCAllowSO3 = true;
        public int defaultDebugLvl;
        public int MaxTCIters = 1000;
        public float GOStopMvmt = 1f;
        public float biasX = 0f;
        public float biasY = 0f;
        public double TCDiscardFactor = 0.4;
        public float TCCouplingSigmaVXY = 0.2f;
        public float TCCouplingSigmaVTh = 0.5f;
        public bool alwaysCalcSmoothTrace = true;
        public float Lidar2DAggregateRegistrationThres = 0.3f;
        /// <summary>
        /// DetourPort defaults to 4321, and logs are kept 7 days by default.
        /// </summary>
        public int DetourPort = 4321;
        /// <summary>
        /// The base and control factors for decay and move rates, and kfMomentumFactor, all default
        /// to 0.5.
        /// </summary>
        public float decayRateFacBase = 0.5f;
        public float decayRateFacControl = 0.5f;
        public float moveRateFacBase = 0.5f;
        public float moveRateFacControl = 0.5f;
        public float kfMomentumFactor = 0.5f;
        public bool saveWorkspace = true;
    }
}
