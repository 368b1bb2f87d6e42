using DetourCore.Types;

namespace DetourCore.Algorithms
{
    [OdometrySettingType(Name = "地面纹理", setting = typeof(GroundTexVOSettings))]
    [LessokajiWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Ground Texture", locale = "en")]
    public class GroundTexVOSettings : Odometry.OdometrySettings
    {
        public string camName = "downcam";
        public string correlatedMap = "ground";

        protected override Odometry CreateInstance() => new GroundTexVO { vset = this };
    }

    /// <summary>Visual odometry over the down camera's ground texture.</summary>
    public class GroundTexVO : Odometry
    {
        public GroundTexVOSettings vset;
        public GroundTexKeyframe reference;
        public string usingCamera;
        public string cameraSwitchState = "/";

        public override void Start()
        {
            started = true;
        }
    }
}
