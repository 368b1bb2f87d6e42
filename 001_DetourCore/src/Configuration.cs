using DetourCore.CartDefinition;
using DetourCore.LocatorTypes;
using Newtonsoft.Json;

namespace DetourCore
{
    /// <summary>
    /// The program's settings, kept in detour.json: the cart layout, the odometries and maps, the
    /// guru options and the run switches.
    /// </summary>
    public class Configuration
    {
        /// <summary>Loaded from detour.json on first use (written with defaults when missing).</summary>
        public static Configuration conf = FromFile("detour.json");

        public string license = "";
        public bool autoStart = false;
        public bool useGPU = false;
        public bool useTC = true;
        public bool debug = false;
        public bool autoRebootIfNeeded = false;
        public bool recordLastPos = false;
        public int recordPosInterval = 1000;

        public GuruOptions guru = new();
        public LayoutDefinition.CartLayout layout = new();
        public List<Locator.PosSettings> positioning = new();
        public List<Odometry.OdometrySettings> odometries = new();

        public static Configuration FromFile(string filename)
        {
            if (File.Exists(filename))
                return JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(filename), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            var ret = new Configuration();
            Write(ret, filename);
            return ret;
        }

        public static void ToFile(string filename) => Write(conf, filename);

        static void Write(Configuration c, string filename)
        {
            lock (c) File.WriteAllText(filename, JsonConvert.SerializeObject(c, Formatting.Indented));
        }
    }
}
