using System.Reflection;
using DetourCore;
using DetourCore.UI;
using FundamentalLib;

namespace DetourLite
{
    /// <summary>
    /// The start: loads the configuration (detour.json in the working directory), checks the
    /// licence, loads the plug-ins, serves the HTTP API on the loopback port guru.DetourPort + 10000
    /// (the port DetourUI's web terminal hands unknown requests on to), starts DetourUI and, when
    /// autoStart is set, everything configured.
    /// </summary>
    public static class Program
    {
        public static readonly string[] Plugins = { "DetourDance" };

        public static void Main()
        {
            Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start()
        {
            var conf = Configuration.conf;
            Protection.Validate(conf.license);
            foreach (var plugin in Plugins)
            {
                var path = Path.Combine(AppContext.BaseDirectory, plugin + ".dll");
                if (File.Exists(path)) Assembly.LoadFrom(path);
            }
            PicoHttpServer.Listen(conf.guru.DetourPort + 10000);
            AgentAPI.Init();
            AuxilaryWebAPI.init();
            DetourUI.Start();
            if (conf.autoStart) DetourLib.StartAll();
        }
    }
}
