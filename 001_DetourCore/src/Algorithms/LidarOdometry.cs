namespace DetourCore.Algorithms
{
    /// <summary>Tracks the cart by registering each frame of its 2D lidar against a reference scan.</summary>
    public class LidarOdometry : Odometry
    {
        public LidarOdometrySettings lset;

        public override void Start()
        {
            started = true;
        }
    }
}
