using System.Reflection;
using Newtonsoft.Json;

namespace DetourCore
{
    /// <summary>
    /// A relative positioning method (lidar odometry, ground texture VO, ...): it tracks the cart's
    /// motion from its sensor and moves <see cref="CartLocation.latest"/>.
    /// </summary>
    public abstract class Odometry
    {
        static readonly Dictionary<OdometrySettings, Odometry> oMap = new();

        [JsonConverter(typeof(JSONLoader<OdometrySettings>))]
        public abstract class OdometrySettings
        {
            public string name;

            protected abstract Odometry CreateInstance();

            /// <summary>The one live odometry of these settings, created on first use; null when the licence refuses it.</summary>
            public Odometry GetInstance()
            {
                lock (Configuration.conf)
                {
                    if (!oMap.TryGetValue(this, out var ret))
                    {
                        if (Protection.Pass(GetType().GetMethod(nameof(CreateInstance), BindingFlags.Instance | BindingFlags.NonPublic), "odometry " + name, null))
                            ret = CreateInstance();
                        oMap[this] = ret;
                    }
                    return ret;
                }
            }
        }

        public bool started;

        public abstract void Start();
    }
}
