/*
 * Exercises the HTTP API end to end through the shared Host helper: Get and GetBytes fetch a
 * route's text or bytes, Json parses its reply, and Client posts directly. The tests check the API
 * list and manual, status and member queries, the /call and /set commands, log tailing, the binary
 * map cloud, the ground-texture routes, and the map bounds and PNG rendering. Tests that change
 * live configuration put the old value back in a finally block, so a failed assertion does not
 * leak state into other tests.
 */
using System.Text;
using DetourCore.Misc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DetourTests;

/// <summary>The HTTP API as DetourLite serves it.</summary>
public class AgentApiTests
{
    /// <summary>
    /// All three paths must serve the same generated list page, and it must include the map PNG
    /// route.
    /// </summary>
    [Fact]
    public void ApiListPagesServeTheLiveRoutes()
    {
        foreach (var path in new[] { "/api/agent", "/api/agent/", "/api/agent/api_list.html" })
        {
            var html = Host.Get(path);
            Assert.Contains("Detour API list", html);
            Assert.Contains("/getMapPng", html);
        }
    }

    [Fact]
    public void ApiListDocumentsEveryRouteFromItsHandler()
    {
        // With an undocumented count of zero, every registered route must carry a document. The
        // query names must appear in declaration order: name, then maxPts.
        var list = Host.Json("/api/agent/api_list");
        var routes = (JArray)list["routes"];
        Assert.Equal(0, (int)list["counts"]["undocumented"]);
        var mapcloud = routes.Single(r => (string)r["path"] == "/api/agent/mapcloud");
        Assert.Equal("POST", (string)mapcloud["method"]);
        Assert.Equal("text", (string)mapcloud["body"]);
        Assert.Equal(new[] { "name", "maxPts" }, mapcloud["query"].Select(q => (string)q["name"]));
        Assert.Equal("map png", (string)routes.Single(r => (string)r["path"] == "/getMapPng")["name"]);
        Assert.Contains(list["objects"], o => (string)o["name"] == "mainmap" && (string)o["kind"] == "positioning");
    }

    [Fact]
    public void SkillsIsTheAgentManual() => Assert.StartsWith("# Detour Agent API", Host.Get("/api/agent/skills"));

    [Fact]
    public void StatusShowsSensorsMapsAndOdometries()
    {
        // Single throws unless exactly one entry matches, so this also requires exactly one
        // odometry and one sensor with the lidar's name.
        var st = Host.Json("/api/agent/status");
        Assert.NotNull(st["pos"]["x"]);
        Assert.Equal("Lidar2D", (string)st["sensors"].Single(s => (string)s["name"] == Host.Lidar)["type"]);
        Assert.Equal(2, (int)st["locators"].Single(s => (string)s["name"] == "mainmap")["info"]["kfs"]);
        Assert.Equal("GroundTexVOSettings", (string)st["odometries"].Single()["type"]);
    }

    [Fact]
    public void MembersOfGuruMapAndUnknown()
    {
        var guru = Host.Json("/api/agent/members?name=guru");
        Assert.Equal("guru", (string)guru["kind"]);
        var map = Host.Json("/api/agent/members?name=mainmap");
        Assert.Equal("LidarMap", (string)map["type"]);
        Assert.Contains(map["status"], s => (string)s["name"] == "status");
        Assert.Contains(map["callables"], c => (string)c["method"] == "Relocalize");
        // An unknown object gives an error field with this exact text rather than an HTTP error.
        Assert.Equal("no object named 'nothing'", (string)Host.Json("/api/agent/members?name=nothing")["error"]);
    }

    [Fact]
    public void CallAndSetReachMethodsAndSettings()
    {
        // /call evaluates the command text and returns its result as text; the dump must name the
        // lidar component and its type.
        Assert.Contains($"component {Host.Lidar} (Lidar2D)", (string)Host.Json("/call?cmd=DetourLib.DumpStat()")["result"]);
        var mainmap = (DetourCore.LocatorTypes.LidarMapSettings)DetourCore.Configuration.conf.positioning[0];
        // A method with no return value reports "void". The finally resets mode to 0 even if an
        // assertion fails.
        try
        {
            Assert.Equal("void", (string)Host.Json("/call?cmd=mainmap.SwitchMode(1)")["result"]);
            Assert.Equal(1, mainmap.mode);
        }
        finally { mainmap.mode = 0; }
        Assert.Equal("subject nothing not found", (string)Host.Json("/call?cmd=nothing.Relocalize()")["error"]);

        var guru = DetourCore.Configuration.conf.guru;
        var was = guru.rotMapProjectionLength;
        // /set changes the live configuration value in place, which is why the previous value is
        // read first and restored in the finally.
        try
        {
            Assert.True((bool)Host.Json("/set?path=guru.rotMapProjectionLength&val=640&nosave=1")["success"]);
            Assert.Equal(640, guru.rotMapProjectionLength);
        }
        finally { guru.rotMapProjectionLength = was; }
    }

    [Fact]
    public void LogTailsByTagAndSinceId()
    {
        // The starting id is taken before posting, so the query below sees only these three
        // entries. The tag filter keeps the two logtest ones in posting order, and n=1 cuts the
        // result to one item.
        var since = (long)Host.Json("/api/agent/log?n=1")["nextSinceId"];
        Diagnosis.Post("first entry", "logtest");
        Diagnosis.Post("second entry", "logtest");
        Diagnosis.Post("other tag", "other");
        var log = Host.Json($"/api/agent/log?sinceId={since}&tag=logtest");
        Assert.Equal(new[] { "first entry", "second entry" }, log["items"].Select(i => (string)i["content"]));
        Assert.Single(Host.Json($"/api/agent/log?sinceId={since}&tag=logtest&n=1")["items"]);
    }

    [Fact]
    public void MapCloudSendsOnlyUnknownKeyframesWithinMaxPts()
    {
        // Reply layout: "MCLD", an int32 map count, a length-prefixed UTF-8 map name, and an int32
        // keyframe count. Each keyframe then has an int32 id, three floats and a flag byte,
        // followed by a presence byte; when that byte is nonzero, an int32 point count and that
        // many float pairs follow.
        var resp = Host.Client.PostAsync("/api/agent/mapcloud?maxPts=500", new StringContent("2")).Result;
        using var br = new BinaryReader(new MemoryStream(resp.Content.ReadAsByteArrayAsync().Result));
        Assert.Equal("MCLD", Encoding.ASCII.GetString(br.ReadBytes(4)));
        Assert.Equal(1, br.ReadInt32());
        Assert.Equal("mainmap", Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32())));
        var sent = new Dictionary<int, int>();
        for (int n = br.ReadInt32(); n > 0; n--)
        {
            int id = br.ReadInt32(); br.ReadSingle(); br.ReadSingle(); br.ReadSingle();
            var flags = br.ReadByte();
            // Bit 0 of the flag byte must be set for keyframe 1 and clear for every other
            // keyframe.
            Assert.Equal(id == 1 ? 1 : 0, flags & 1);
            if (br.ReadByte() == 0) continue;
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++) { br.ReadSingle(); br.ReadSingle(); }
            sent[id] = count;
        }
        // Only keyframe 1 carries points, and its count must fall between 400 and the maxPts cap
        // of 500.
        Assert.Equal(new[] { 1 }, sent.Keys);
        Assert.InRange(sent[1], 400, 500);
    }

    [Fact]
    public void GroundTextureRoutes()
    {
        var kfs = Host.Json("/api/agent/gtexkfs");
        Assert.Equal(new[] { 7, 8 }, kfs[0]["kfs"].Select(k => (int)k["id"]).OrderBy(i => i));

        var state = Host.Json("/api/agent/gtex/state?name=ground&local=1");
        Assert.Equal(2, (int)state["map"]["kfs"]);
        Assert.Equal("gtvo", (string)state["odometry"]);
        Assert.Equal("no GroundTex map named 'nomap'", (string)Host.Json("/api/agent/gtex/state?name=nomap")["error"]);

        // The raw route must return the stored texture bytes unchanged; an unknown id returns
        // plain text instead.
        Assert.Equal(MapFiles.Texture(8), Host.GetBytes("/api/agent/gtex/kf.raw?name=ground&id=8"));
        Assert.Equal("GroundTex keyframe 99 not found in ground", Host.Get("/api/agent/gtex/kf.raw?name=ground&id=99"));

        // The PNG must have exactly the requested size, and its centre pixel must not be fully
        // transparent.
        var png = Host.GetBytes("/api/agent/gtexmap.png?name=ground&width=200&height=100");
        using var bmp = new System.Drawing.Bitmap(new MemoryStream(png));
        Assert.Equal((200, 100), (bmp.Width, bmp.Height));
        Assert.NotEqual(0, bmp.GetPixel(100, 50).A);
    }

    [Fact]
    public void MapParametersBoundTheMapPoints()
    {
        // The map spans ±4000 by ±3000 map units, within one unit either way.
        var b = Host.Json("/getMapParameters");
        Assert.Equal(1998, (int)b["pt"]);
        Assert.InRange((float)b["left"], -4001, -3999);
        Assert.InRange((float)b["right"], 3999, 4001);
        Assert.InRange((float)b["up"], 2999, 3001);
        Assert.InRange((float)b["down"], -3001, -2999);
    }

    [Fact]
    public void MapPngAutoFitsTheMap()
    {
        // Worked scale: the width is 4000 − (−4000) = 8000 units and the height 6000, so 8000 /
        // 400 = 20 units per pixel on both axes, and the map centre lands at pixel (200, 150).
        var png = Host.GetBytes("/getMapPng?scale=0&width=400&height=300");
        using var bmp = new System.Drawing.Bitmap(new MemoryStream(png));
        Assert.Equal((400, 300), (bmp.Width, bmp.Height));
        // scale fits the 8 m x 6 m room to 400 x 300 px: the left wall on column 0, the centre free
        // (green), the moving region red and the hard region yellow
        Assert.Contains(Enumerable.Range(100, 100), y => bmp.GetPixel(0, y).ToArgb() == System.Drawing.Color.White.ToArgb());
        Assert.Equal((0, 160), (bmp.GetPixel(200, 150).R, bmp.GetPixel(200, 150).G));
        Assert.Equal((255, 0), (bmp.GetPixel(240, 140).R, bmp.GetPixel(240, 140).G));
        Assert.Equal((255, 255), (bmp.GetPixel(160, 190).R, bmp.GetPixel(160, 190).G));
    }
}
