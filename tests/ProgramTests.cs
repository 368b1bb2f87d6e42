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
        var map = (LidarMap)Configuration.conf.positioning[0].GetInstance();
        Assert.True(map.started);
        Assert.True(Configuration.conf.odometries[0].GetInstance().started);

        DetourLib.SetLocation(Tuple.Create(120f, -40f, 15f));
        Assert.Equal((120f, -40f, 15f), (CartLocation.latest.x, CartLocation.latest.y, CartLocation.latest.th));
        Assert.True(G.IsSettingPosition);

        Configuration.conf.recordPosInterval = 20;
        Configuration.conf.recordLastPos = true;
        var until = DateTime.Now.AddSeconds(5);
        while (!(File.Exists(DetourLib.LastPosFile) && File.ReadAllText(DetourLib.LastPosFile) == "120,-40,15") && DateTime.Now < until) Thread.Sleep(10);
        Configuration.conf.recordLastPos = false;
        Assert.Equal("120,-40,15", File.ReadAllText(Path.Combine(Host.Dir, DetourLib.LastPosFile)));

        DetourLib.Relocalize();
        var stat = DetourLib.DumpStat();
        Assert.Contains($"component {Host.Lidar} (Lidar2D)", stat);
        Assert.Contains("positioning mainmap (LidarMapSettings)", stat);
    }

    [Fact]
    public void InitI18NSetsTheLocaleOfNamesAndDocuments()
    {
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
        Assert.Equal(new[] { typeof(LidarMapSettings), typeof(GroundTexMapSettings), typeof(RemapperSettings) }, written.positioning.Select(p => p.GetType()));

        var fn = Path.Combine(Host.Dir, "roundtrip.json");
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
        File.WriteAllText(fn, "{\"positioning\":[{\"$type\":\"Nowhere.Map, Nowhere\",\"name\":\"x\"}]}");
        Assert.Contains("Nowhere.Map", Assert.ThrowsAny<Exception>(() => Configuration.FromFile(fn)).Message);
    }
}
