/*
 * Holds the configuration of a 3D lidar odometry, registered through its attributes as an odometry
 * setting type, and builds a Lidar3DOdometry that reads these fields.
 */
using LessokajiProtect;
using System.Runtime.CompilerServices;
using static LessokajiWeaverUtilities.Utilities.I18N;

namespace DetourDance.Lidar3DSLAM
{
    [Feature(name = "6dof-3D-Lidar-SLAM")]
    [LicenseOrBlock]
    [LicenseDetail(powerLevel = 3)]
    [DetourCore.OdometrySettingType(Name="3D激光-三维",setting = typeof(Lidar3DOdometrySettings))]
    [DocumentTranslation(Name = "3D laser-three-dimensional",locale ="en")]
    public class Lidar3DOdometrySettings : DetourCore.Odometry.OdometrySettings
    {
        public string lidar= "frontlidar3d";
        public string correlatedMap = "mainmap3d";
        public string motionPrior = "";
        public bool useMotionPrior = true;
        public float motionPriorRotationWeight = 0.8f;
        public float motionPriorTranslationWeight = 0.15f;
        /// <summary>
        /// Written as 5.0 * 1000.0, so the default is 5000.
        /// </summary>
        public double switchingDist = 5.0 * 1000.0;

        /// <summary>
        /// The new odometry's lset holds this same settings instance rather than a copy.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override DetourCore.Odometry CreateInstance() => new Lidar3DOdometry() { lset=this};
    }
}
