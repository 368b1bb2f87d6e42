/*
 * Tests the DetourLib actions, the licence gates and the Configuration file format against the
 * running host and its global state. Tests that change shared settings, such as the UI culture or
 * recordLastPos, put them back afterwards. The gate test reads the agent log from a remembered id,
 * so it checks only entries its own calls produced. The configuration tests write JSON with
 * Newtonsoft and read it back through Configuration.FromFile, which has to restore each concrete
 * type and refuse unknown ones.
 */
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.Lidar;
using DetourCore.LocatorTypes;
using Xunit;

namespace DetourTests;

/// <summary>The program's actions and its configuration file.</summary>
public class ProgramTests
{
    [Fact]
    public void ActionsStartRelocalizeSetLocationAndDump()
    {
        _ = Host.Client;
        DetourLib.StartAll();
        // StartAll must have started the first positioning entry, which detour.json makes a
        // LidarMap.
        var map = (LidarMap)Configuration.conf.positioning[0].GetInstance();
        Assert.True(map.started);

        // The tuple is (x, y, th); the latest cart location takes it at once, and
        // G.IsSettingPosition reports the change.
        DetourLib.SetLocation(Tuple.Create(120f, -40f, 15f));
        Assert.Equal((120f, -40f, 15f), (CartLocation.latest.x, CartLocation.latest.y, CartLocation.latest.th));
        Assert.True(G.IsSettingPosition);

        Configuration.conf.recordPosInterval = 20;
        Configuration.conf.recordLastPos = true;
        var until = DateTime.Now.AddSeconds(5);
        while (!(File.Exists(DetourLib.LastPosFile) && File.ReadAllText(DetourLib.LastPosFile) == "120,-40,15") && DateTime.Now < until) Thread.Sleep(10);
        // Turned off again so that later tests do not keep rewriting the file.
        Configuration.conf.recordLastPos = false;
        Assert.Equal("120,-40,15", File.ReadAllText(Path.Combine(Host.Dir, DetourLib.LastPosFile)));

        DetourLib.Relocalize();
        // DumpStat lists components as "component name (Type)" and positioning entries as
        // "positioning name (SettingsType)".
        var stat = DetourLib.DumpStat();
        Assert.Contains($"component {Host.Lidar} (Lidar2D)", stat);
        Assert.Contains("positioning mainmap (LidarMapSettings)", stat);
    }

    [Fact]
    public void LicenceRefusesEveryGatedEntry()
    {
        _ = Host.Client;
        // The log is read from this id onward, so only entries written by this test are searched.
        var since = (long)Host.Json("/api/agent/log?n=1")["nextSinceId"];
        var l2d = new Lidar2D { name = "gate_l2d" };
        // This Lidar2D is not in the layout; a refused capture returns, leaves the refusal text in
        // status and leaves th null.
        l2d.capture();
        Assert.Equal("Lidar2D.capture blocked: licence refused", l2d.GetStatus<Lidar2DStat>().status);
        Assert.Null(l2d.GetStatus<Lidar2DStat>().th);
        var l3d = new DetourDance.Lidar3D { name = "gate_l3d" };
        l3d.capture();
        l3d.StartRecording();
        var st = l3d.GetStatus<DetourDance.Lidar3D.Lidar3DStat>();
        Assert.Equal(("Lidar3D.capture blocked: licence refused", "Lidar3D.StartRecording blocked: licence refused"), (st.status, st.recording));
        Assert.Null(st.th);
        var vo = (GroundTexVO)new GroundTexVOSettings { name = "gate_vo" }.GetInstance();
        vo.Start();
        Assert.Equal(("GroundTexVO.Start blocked: licence refused", false), (vo.status, vo.started));
        // A refused licence makes GetInstance return null instead of an odometry.
        Assert.Null(new DetourDance.Lidar3DSLAM.Lidar3DOdometrySettings { name = "gate_l3do" }.GetInstance());
        // the readers the capture loop gates before its first read
        foreach (var l in new Lidar2D[] { new DetourDance.AggregateLidar(), new DetourDance.DeepPlanar3DLidar(), new DetourDance.PlanarRotary3DLidar(), new DetourDance.ProjectedStatic3DLidar() })
        {
            // CaptureLoop has to return after the refusal, or the test would hang here.
            l.CaptureLoop();
            Assert.Equal($"{l.GetType().Name}.ReadLidar blocked: licence refused", l.GetStatus<Lidar2DStat>().status);
        }
        var log = Host.Json($"/api/agent/log?sinceId={since}")["items"].Select(i => (string)i["content"]).ToArray();
        // Of the four readers only DeepPlanar3DLidar is searched for in the log.
        foreach (var gated in new[] { "Lidar2D.capture", "Lidar3D.capture", "Lidar3D.StartRecording", "GroundTexVO.Start", "Lidar3DOdometrySettings.CreateInstance", "DeepPlanar3DLidar.ReadLidar" })
            Assert.Contains(log, c => c.Contains(gated + " blocked: licence refused"));
    }

    [Fact]
    public void InitI18NSetsTheLocaleOfNamesAndDocuments()
    {
        // The culture is restored and the tables are initialised again in the finally block, so
        // other tests keep the original locale.
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        try
        {
            System.Globalization.CultureInfo.CurrentUICulture = new("en-US");
            DetourLib.InitI18N();
            // each assembly keeps its own message table: the plug-in's follows too
            string T1(Type inAssembly) => (string)inAssembly.Assembly.GetType("DaltaRel.Names").GetMethod("T1").Invoke(null, null);
            Assert.Equal("Startup complete", T1(typeof(DetourLib)));
            Assert.Equal("Currently capturing", T1(typeof(DetourDance.Lidar3D)));
            Assert.Equal("Lidar-2D", LessokajiWeaverUtilities.Utilities.I18N.GetDocument(typeof(LidarOdometrySettings)).Name);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentUICulture = culture;
            DetourLib.InitI18N();
        }
    }

    [Fact]
    public void ConfigurationRoundTripsEveryType()
    {
        _ = Host.Client;
        var written = Configuration.FromFile(Path.Combine(Host.Dir, "detour.json"));
        // The order matters: the sequence has to match exactly.
        Assert.Equal(new[] { typeof(LidarMapSettings), typeof(GroundTexMapSettings), typeof(RemapperSettings) }, written.positioning.Select(p => p.GetType()));

        var fn = Path.Combine(Host.Dir, "roundtrip.json");
        // The file must not exist beforehand, so this checks that FromFile creates it.
        Assert.False(File.Exists(fn));
        var conf = Configuration.FromFile(fn);
        Assert.True(File.Exists(fn));
        conf.layout.components.Add(new Lidar2D { name = "l", x = 5, useNormalization = false });
        conf.layout.components.Add(new Camera.DownCamera { name = "c", viewfieldX = 99 });
        conf.odometries.Add(new LidarOdometrySettings { name = "lo", switchingDist = 1234 });
        conf.odometries.Add(new GroundTexVOSettings { name = "vo", camName = "c" });
        conf.positioning.Add(new LidarMapSettings { name = "m", regionSz = 500 });
        conf.positioning.Add(new GroundTexMapSettings { name = "g", viewField = 120 });
        File.WriteAllText(fn, Newtonsoft.Json.JsonConvert.SerializeObject(conf));

        var back = Configuration.FromFile(fn);
        // The default of useNormalization is overridden to false, so reading back false shows the
        // field was stored.
        Assert.False(((Lidar2D)back.layout.components[0]).useNormalization);
        Assert.Equal(5, back.layout.components[0].x);
        Assert.Equal(99, ((Camera.DownCamera)back.layout.components[1]).viewfieldX);
        Assert.Equal(1234, ((LidarOdometrySettings)back.odometries[0]).switchingDist);
        Assert.Equal("c", ((GroundTexVOSettings)back.odometries[1]).camName);
        Assert.Equal(500, ((LidarMapSettings)back.positioning[0]).regionSz);
        Assert.Equal(120, ((GroundTexMapSettings)back.positioning[1]).viewField);
    }

    [Fact]
    public void ConfigurationRefusesAnUnknownType()
    {
        var fn = Path.Combine(Host.Dir, "unknown.json");
        // The $type names a type in an assembly that cannot be found.
        File.WriteAllText(fn, "{\"positioning\":[{\"$type\":\"Nowhere.Map, Nowhere\",\"name\":\"x\"}]}");
        // FromFile throws, and the message names the missing type.
        Assert.Contains("Nowhere.Map", Assert.ThrowsAny<Exception>(() => Configuration.FromFile(fn)).Message);
    }
}
