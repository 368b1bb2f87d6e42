using System.Diagnostics;
using System.Reflection;
using DetourCore;
using DetourCore.Misc;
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
            // a reboot request (G.need_reboot: a silent camera, the UI's button) restarts the
            // program when autoRebootIfNeeded is set: the same program, arguments and working directory
            while (!(G.need_reboot && Configuration.conf.autoRebootIfNeeded)) Thread.Sleep(1000);
            Diagnosis.Post("reboot requested: restarting");
            var args = Environment.GetCommandLineArgs();
            var psi = new ProcessStartInfo(Environment.ProcessPath!) { WorkingDirectory = Environment.CurrentDirectory };
            // run as "dotnet DetourLite.dll": the first argument is the program's assembly
            foreach (var a in Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? args : args.Skip(1)) psi.ArgumentList.Add(a);
            Process.Start(psi);
            Environment.Exit(0);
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
