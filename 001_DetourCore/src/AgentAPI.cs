/*
 * Serves an HTTP interface for driving and inspecting a running instance: Init subscribes to
 * Diagnosis.MessagePosted and registers every route on PicoHttpServer, so nothing is served or
 * buffered before it runs. Handlers read the shared Configuration.conf lists (components,
 * odometries, positioning) and their runtime instances, then return either indented JSON from
 * Json(), HTML from Html(), or raw bytes such as PNGs and the binary keyframe cloud. /call and
 * /set resolve a named subject from those lists, or a class of this assembly by name, and invoke
 * or assign members by reflection with string-converted arguments. The API inventory reflects
 * PicoHttpServer's private handler dictionaries at request time and reads [I18N.Document]
 * attributes off the registered lambdas. Attribute documentation and callable method lists are
 * cached per MemberInfo and per Type. Recent diagnosis lines and rendered GroundTex tiles live in
 * static buffers guarded by a lock and a concurrent dictionary.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using CycleGUI;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.Lidar;
using DetourCore.Debug;
using DetourCore.LocatorTypes;
using DetourCore.Misc;
using DetourCore.Types;
using FundamentalLib;
using LessokajiWeaverUtilities.Utilities;
using Newtonsoft.Json;
using static FundamentalLib.PicoHttpServer;

namespace DetourCore
{
    /// <summary>
    /// Agent-friendly HTTP API: status snapshot, per-object members, log tail, sensor and GroundTex
    /// renders, and a live inventory of every route the server serves, reflected from PicoHttpServer's
    /// handler tables at call time, so plugin routes registered after Init() are included.
    /// Each route's name/desc is the [I18N.Document] attribute on its handler (read off the
    /// registered delegate).
    /// </summary>
    public static class AgentAPI
    {
        // log buffer: a rolling window of Diagnosis entries we can expose as JSON
        static readonly LinkedList<LogEntry> logBuffer = new();
        /// <summary>
        /// Sequence number of the last buffered log entry. It is incremented before each entry is
        /// created, so the first id is 1 and a sinceId of 0 means no id filter. It is never reset,
        /// and /api/agent/log returns it as nextSinceId.
        /// </summary>
        static long logSeq = 0;
        /// <summary>
        /// Guards both logBuffer and logSeq. The Diagnosis callback and the log route take this
        /// lock, so a reader never sees an entry that has been appended but not yet trimmed, or an
        /// id ahead of the list.
        /// </summary>
        static readonly object logLock = new();
        /// <summary>
        /// Upper bound on logBuffer length, enforced right after each append. After 2050 posts, ids
        /// 3 to 2050 remain and the two oldest have been dropped.
        /// </summary>
        const int LogBufferCap = 2048;

        /// <summary>
        /// Flags for discovering status, action and callable members. FlattenHierarchy also exposes
        /// public statics declared on base classes. Non-public members are never listed, so a
        /// private field marked [StatusMember] stays invisible here.
        /// </summary>
        const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;

        /// <summary>
        /// One buffered diagnosis line as it is serialized by the log route. The time is formatted
        /// when the message is captured, so clients get a string and not a DateTime.
        /// </summary>
        public class LogEntry
        {
            public long id;
            public string time;
            public string tag;
            public string content;
        }

        /// <summary>
        /// Each call adds one more MessagePosted subscription and registers the routes again, so
        /// this is meant to run once at startup. Every route is declared with a lambda that carries
        /// an [I18N.Document] attribute. DescribeHandler later reads that attribute back from the
        /// registered delegate to build the inventory, so new routes need the attribute to show up
        /// as documented.
        /// </summary>
        public static void Init()
        {
            // hook Diagnosis so every Post() lands in our ring buffer
            Diagnosis.MessagePosted += d =>
            {
                // Appends and trims run under one lock with the log route's reads, so the id
                // sequence and the window contents stay consistent with each other.
                lock (logLock)
                {
                    // Pre-increment makes ids strictly increasing from 1. This lets a client tail
                    // the log by passing back nextSinceId.
                    logSeq++;
                    logBuffer.AddLast(new LogEntry
                    {
                        id = logSeq,
                        time = d.time.ToString("HH:mm:ss.fff"),
                        tag = d.tag,
                        content = d.content,
                    });
                    // Drops the oldest entries until the cap holds. Since each append adds exactly
                    // one entry, the loop runs at most once per message in steady state.
                    while (logBuffer.Count > LogBufferCap)
                        logBuffer.RemoveFirst();
                }
            };

            // — GET index pages: human-readable entry point for an agent
            PicoHttpServer.AddGetHandler("/api/agent", [I18N.Document(Name = "API list (HTML)", Description = "The live API list page: every served route with its query parameters, help text and registering assembly, every /call-reachable method per object, with a filter box. Same as /api/agent/api_list.html.")] () => Html(ApiListHtml()));
            PicoHttpServer.AddGetHandler("/api/agent/", [I18N.Document(Name = "API list (HTML)", Description = "Trailing-slash spelling of /api/agent.")] () => Html(ApiListHtml()));
            PicoHttpServer.AddGetHandler("/api/agent/skills", [I18N.Document(Name = "agent skills", Description = "Operating manual for an agent driving Detour (markdown): where to start, reading state, logs, control routes, /call and /set rules, smoke-test recipe, error model.")] () => Text(SkillsMarkdown()));
            // JSON form of the inventory. It is built fresh on every request, so routes registered
            // by other assemblies after Init still appear.
            PicoHttpServer.AddGetHandler("/api/agent/api_list", [I18N.Document(Name = "API list (JSON)", Description = "Live inventory as JSON: routes[] {method, path, group, source, query[], body, name, desc, example, documented}, objects[] with their /call-reachable methods, classes[] (static subjects), counts. Reflected from the server's handler tables at call time.")] () => Json(BuildApiList()));
            PicoHttpServer.AddGetHandler("/api/agent/api_list.html", [I18N.Document(Name = "API list (HTML)", Description = "The live API list as a filterable HTML page (same content as /api/agent/api_list).")] () => Html(ApiListHtml()));

            // — state snapshot: one JSON shot of the things an agent usually wants in one go
            PicoHttpServer.AddGetHandler("/api/agent/status", [I18N.Document(Name = "status snapshot", Description = "One-shot JSON of everything an agent usually wants: version, paused, regcore + shadow summary, pos, lastDiagnosis, logSeq, sensors[] (name, type, x/y/th, status, tick, Lidar2D interval_ms/validPoints/hasFrame/imageHint), locators[] (kfs, mode, disabled), odometries[] (paused).")] () => Json(BuildStatus()));
            // The anonymous object is the query template: its property names become query
            // parameter names, its values are the defaults, and handler parameter Query has that
            // shape. DescribeHandler lists these constructor parameters as the route's query
            // schema.
            PicoHttpServer.AddGetHandler("/api/agent/members", new { name = "" }, // live Status/Action member values behind the WinUI status & action panels
                [I18N.Document(Name = "object members", Description = "For the object name= (component, odometry, positioning, guru): status[] = live [StatusMember] values, actions[] = [MethodMember] methods, callables[] = every public method /call can reach (signature, member/static/shadowed flags), callPrefix = the /call subject. {error} for an unknown name.")] static (Query) => Json(BuildMembers(Query.name)));
            // Reports the active registration backend next to the shadow backend named in guru
            // settings, together with RegCore's running comparison and per-core snapshots, in one
            // JSON object.
            PicoHttpServer.AddGetHandler("/api/agent/regcore", [I18N.Document(Name = "registration backend", Description = "Active registration backend, the guru.shadowRegCore backend, the running comparison summary and per-core snapshots (RegCore.ShadowSnapshots).")] () =>
                Json(new { Active = RegCore.Type, Shadow = Configuration.conf.guru.shadowRegCore, ShadowStat = RegCore.ShadowStat, Snapshots = RegCore.ShadowSnapshots() }));

            // — log: rolling buffer of recent diagnosis lines
            PicoHttpServer.AddGetHandler("/api/agent/log", new { n = 100, sinceId = 0L, tag = "" }, // rolling buffer tail as JSON
                [I18N.Document(Name = "log tail", Description = "Rolling Diagnosis buffer (last 2048 lines): n= entries (default 100), sinceId= returns only newer entries (pass back nextSinceId to tail), tag= filters by tag. Returns {nextSinceId, count, items[]}.")] static (Query) =>
                {
                    // The whole query runs inside logLock. The filtered sequence is materialized
                    // with ToArray before the lock is released, so later appends cannot change the
                    // response.
                    lock (logLock)
                    {
                        var q = logBuffer.AsEnumerable();
                        // Keeps only entries newer than the id the client already has. Ids of
                        // entries that were trimmed from the window are simply gone, so a client
                        // that polls too slowly can miss lines.
                        if (Query.sinceId > 0) q = q.Where(e => e.id > Query.sinceId);
                        // Tag filtering is exact and case-sensitive ordinal string equality. An
                        // empty or missing tag disables the filter.
                        if (!String.IsNullOrEmpty(Query.tag)) q = q.Where(e => e.tag == Query.tag);
                        var arr = q.ToArray();
                        // n values of zero or below are treated as 1, so the response always asks
                        // for at least one entry.
                        int take = Math.Max(1, Query.n);
                        // Keeps the newest take entries. For example, with 300 matching entries
                        // and n=100, the first 200 are skipped and the last 100 ids are returned
                        // in ascending order.
                        var capped = arr.Length <= take ? arr : arr.Skip(arr.Length - take).ToArray();
                        // nextSinceId is the global sequence, not the last returned id. With a tag
                        // filter, the next poll therefore starts after every entry seen so far,
                        // including ones with other tags.
                        return Json(new { nextSinceId = logSeq, count = capped.Length, items = capped });
                    }
                });

            // — rendered images (PNG)
            PicoHttpServer.AddGetHandler("/api/agent/sensor.png", new { name = "", size = 600, range = 0f }, // top-down render with range rings; the on-demand route behind sensors[].imageHint
                [I18N.Document(Name = "sensor png", Description = "Top-down PNG of the last frame of the Lidar2D component name= (sensor frame, range rings): size= px square, range= mm (0 = auto). text/plain message when the sensor is unknown or not a Lidar2D.")] static (Query) => RenderSensor(Query.name, Query.size, Query.range));
            // POST route for an incremental keyframe cloud. The text body lists ids the caller
            // already holds, and point data is sent only for keyframes missing from that list, so
            // repeated polls transfer poses but not the same clouds again.
            PicoHttpServer.AddPostTextHandler("/api/agent/mapcloud", new { name = "", maxPts = 500 }, // incremental KF cloud exchange; body = CSV ids already known
                [I18N.Document(Name = "map cloud (incremental)", Description = "POST a comma-separated list of keyframe ids the caller already holds; returns the MCLD binary: for each LidarMap (name= filters) every keyframe id/x/y/th/flags, with up to maxPts= local points only for keyframes not in the list.")] static (Query, body) =>
                {
                    // Body tokens are split on commas and trimmed. Tokens that are not integers
                    // are skipped, so "3, x,7" yields {3,7}, and an empty body makes every
                    // keyframe with a cloud eligible.
                    var known = new HashSet<int>();
                    if (String.IsNullOrWhiteSpace(body) == false)
                        foreach (var s in body.Split(',', StringSplitOptions.RemoveEmptyEntries))
                            if (int.TryParse(s.Trim(), out var id)) known.Add(id);

                    // An empty name selects every LidarMap setting. Otherwise only settings with
                    // exactly that name are used, and an unknown name produces a stream holding
                    // only the header and a count of zero.
                    var locators = Configuration.conf.positioning.OfType<LidarMapSettings>().Where(p => String.IsNullOrEmpty(Query.name) || p.name == Query.name).ToArray();
                    using var ms = new MemoryStream();
                    using var bw = new BinaryWriter(ms);
                    // Layout written by BinaryWriter in little-endian order: the 4 ASCII bytes
                    // MCLD, an int32 map count, then per map an int32 name byte length, the UTF-8
                    // name and an int32 keyframe count. Each keyframe follows as id, x, y, th in
                    // their own field types, a flags byte, a send byte and, if send is 1, an int32
                    // point count followed by X,Y pairs.
                    bw.Write(new byte[] { (byte)'M', (byte)'C', (byte)'L', (byte)'D' });
                    bw.Write(locators.Length);
                    foreach (var st in locators)
                    {
                        // Settings objects hand out the live map through GetInstance. The frames
                        // dictionary is snapshotted with ToArray so the writer iterates a fixed
                        // array.
                        var map = (LidarMap)st.GetInstance();
                        var kfs = map.frames.Values.ToArray();
                        var name = Encoding.UTF8.GetBytes(st.name);
                        bw.Write(name.Length);
                        bw.Write(name);
                        bw.Write(kfs.Length);
                        foreach (var kf in kfs)
                        {
                            bw.Write(kf.id);
                            bw.Write(kf.x);
                            bw.Write(kf.y);
                            bw.Write(kf.th);
                            // Flags byte: bit 0 is set when the pose is XY-labeled, bit 1 when the
                            // keyframe type is non-zero. For example, a labeled keyframe of type 0
                            // gives 1.
                            bw.Write((byte)((kf.labeledXY ? 1 : 0) | (kf.type != 0 ? 2 : 0)));
                            var pc = kf.pc;
                            // Points are sent only when the keyframe has a cloud and its id was
                            // not in the body. A reader must check this byte before it expects a
                            // count.
                            int send = pc != null && !known.Contains(kf.id) ? 1 : 0;
                            bw.Write((byte)send);
                            if (send != 0)
                            {
                                // A maxPts of zero or below falls back to 500 points per keyframe.
                                int maxPts = Query.maxPts <= 0 ? 500 : Query.maxPts;
                                // Decimation step is ceil(length / maxPts), and count is the
                                // number of indexes the loop below visits. For example, 1234
                                // points with maxPts 500 give step 3 and count 412 (indexes 0, 3,
                                // …, 1233). An empty cloud gives step 1 and count 0. Count must
                                // equal the iterations, because readers size their buffers by it.
                                int step = Math.Max(1, (pc.Length + maxPts - 1) / maxPts);
                                int count = (pc.Length + step - 1) / step;
                                bw.Write(count);
                                for (int i = 0; i < pc.Length; i += step)
                                {
                                    bw.Write(pc[i].X);
                                    bw.Write(pc[i].Y);
                                }
                            }
                        }
                    }
                    // The stream is copied out with ToArray before the using blocks dispose it.
                    return new BytesWithContentType { bytes = ms.ToArray(), contentType = "application/octet-stream" };
                });

            // Pose list of every GroundTex map, taken as a snapshot of the points dictionary. No
            // images are included; those come from gtex/kf.raw or gtexmap.png.
            PicoHttpServer.AddGetHandler("/api/agent/gtexkfs", [I18N.Document(Name = "gtex keyframes", Description = "Every GroundTex map's keyframe poses: [{name, viewField, kfs[] {id, x, y, th, labeled}}].")] () => Json(Configuration.conf.positioning.OfType<GroundTexMapSettings>().Select(set =>
            {
                var map = (GroundTexMap)set.GetInstance();
                var kfs = map.points.Values.ToArray();
                return new { name = set.name, viewField = set.viewField, kfs = kfs.Select(k => new { id = k.id, x = k.x, y = k.y, th = k.th, labeled = k.labeledXY }).ToArray() };
            }).ToArray()));
            // Track-state route. The map selection, the local count clamp and the error object are
            // all handled in BuildGtexTrackState.
            PicoHttpServer.AddGetHandler("/api/agent/gtex/state", new { name = "", local = 12 },
                [I18N.Document(Name = "gtex track state", Description = "Raw GroundTex facts for Clumsy's track wrapper: map summary, odometry/camera in use, the VO keyframe being used, the last registered map keyframe, the compared keyframe, registration telemetry, cart pose and the local= nearest map keyframes (max 64). name= selects the GroundTex map.")] static (Query) => Json(BuildGtexTrackState(Query.name, Query.local)));
            // Raw keyframe bytes for external registration. The id defaults to -1, which normally
            // matches no keyframe and yields the text/plain not-found message.
            PicoHttpServer.AddGetHandler("/api/agent/gtex/kf.raw", new { name = "", id = -1 },
                [I18N.Document(Name = "gtex keyframe bytes", Description = "The cropped grayscale image of GroundTex keyframe id= in map name= (exactly RegCore.AlgoSize^2 bytes, X-flipped as stored) for external registration; text/plain message when not found.")] static (Query) => GetGtexKeyframeRaw(Query.name, Query.id));
            PicoHttpServer.AddGetHandler("/api/agent/gtexmap.png", new { name = "", centerX = 0f, centerY = 0f, scale = 0.05f, width = 600, height = 600 },
                [I18N.Document(Name = "gtex map png", Description = "GroundTex keyframe tiles rendered at their poses: centerX/centerY in world mm, scale in px/mm, width/height in px (default 600). name= filters the map.")] static (Query) =>
                {
                    // Width and height of zero or below fall back to 600 px. A non-positive scale
                    // is corrected inside RenderGtexMap.
                    var bmp = RenderGtexMap(Query.name, Query.centerX, Query.centerY, Query.scale, Query.width <= 0 ? 600 : Query.width, Query.height <= 0 ? 600 : Query.height);
                    return new BytesWithContentType { bytes = bmp.SavePngToBytes(), contentType = "image/png" };
                });

            // — legacy reflective routes (their /api/agent/* mirrors stay purged)
            PicoHttpServer.AddGetHandler("/call", new { cmd = "" },
                [I18N.Document(Name = "reflective call", Description = "Calls cmd=<subject>.<Method>(a,b): a public method of the component, odometry or map of that name, else a static of the class of that name; args are converted from strings. Returns {result} or {error}.", Content = "/call?cmd=DetourLib.DumpStat()")] static (Query) => CallReflection(Query.cmd));
            // Reflective field assignment. By default the whole configuration is written to
            // detour.json after the change; nosave=1 keeps it in memory only.
            PicoHttpServer.AddGetHandler("/set", new { path = "", val = "", nosave = 0 },
                [I18N.Document(Name = "reflective set", Description = "Sets the field path=<subject>.<field> (subject guru, conf, chassis, a component/odometry/map setting's name, or a class) to val=; saved to detour.json unless nosave=1. Returns {success} or {error}.", Content = "/set?path=guru.dumpLocation&val=true&nosave=1")] static (Query) => SetField(Query.path, Query.val, Query.nosave));
        }

        // ------------------------------------------------------------------
        static object BuildStatus()
        {
            // The latest pose can be null, for example before any location exists. The
            // null-conditional reads below then serialize as null fields instead of failing.
            var pos = CartLocation.latest;
            var last = Diagnosis.latest;
            // The component, locator and odometry lists are fully evaluated with ToArray here, so
            // the snapshot reflects one pass over the configuration when the request runs.
            return new
            {
                version = G.RuntimeVersion,
                paused = G.paused,
                regcore = RegCore.Type,
                shadowStat = RegCore.ShadowStat,
                pos = new { x = pos?.x, y = pos?.y, th = pos?.th, l_step = pos?.l_step, st_time = pos?.st_time },
                lastDiagnosis = last == null ? null : new { time = last.time.ToString("HH:mm:ss.fff"), tag = last.tag, content = last.content },
                logSeq,
                sensors = Configuration.conf.layout.components.Select(c =>
                {
                    // For components that are not Lidar2D, lidar and stat are null, so the
                    // Lidar-specific fields serialize as null. status and tick still come from
                    // TryGetStat's reflection.
                    var lidar = c as Lidar2D;
                    var stat = lidar?.GetStatus<Lidar2DStat>();
                    return new
                    {
                        name = c.name,
                        type = c.GetType().Name,
                        x = c.x,
                        y = c.y,
                        th = c.th,
                        status = TryGetStat(c, "status"),
                        tick = TryGetStat(c, "lidar_tick"),
                        interval_ms = stat?.interval,
                        validPoints = stat?.validPoints,
                        hasFrame = stat == null ? (bool?)null : stat.lastCapture != null,
                        imageHint = lidar != null ? $"/api/agent/sensor.png?name={c.name}" : null,
                    };
                }).ToArray(),
                locators = Configuration.conf.positioning.Select(p => new
                {
                    name = p.name,
                    type = p.GetType().Name,
                    info = SummarizeLocator(p),
                }).ToArray(),
                odometries = Configuration.conf.odometries.Select(o =>
                {
                    // Odometries share no pause flag. A public field named pause is read by
                    // reflection. A missing field or null instance gives false, and any failure
                    // such as a non-bool field is swallowed and also reported as false.
                    bool paused = false;
                    try
                    {
                        var inst = o.GetInstance();
                        paused = (bool)(inst?.GetType().GetField("pause")?.GetValue(inst) ?? false);
                    }
                    catch { }
                    return new
                    {
                        name = o.name,
                        type = o.GetType().Name,
                        paused,
                    };
                }).ToArray(),
            };
        }

        // Live [StatusMember] values, [MethodMember] actions and the /call-reachable methods of one
        // named object; meant for smoke-testing status without vision.
        static object BuildMembers(string name)
        {
            // instance is the object whose [StatusMember] values are read; member is the object
            // whose actions and callables are listed. For a component they differ (its status
            // object against the component itself), while odometry and positioning entries use
            // their runtime instance for both.
            object instance = null, member = null;
            string kind = null;
            switch (name)
            {
                // guru exposes status values only. With member left null, its response has no
                // actions, no callPrefix and an empty callables list.
                case "guru": instance = Configuration.conf.guru; kind = "guru"; break;
                // conf and chassis set only the kind, so they return a valid response whose
                // status, actions and callables are all empty.
                case "conf": kind = "conf"; break;
                case "chassis": kind = "chassis"; break;
                default:
                    // Lookup order is component, then odometry, then positioning, by exact name.
                    // The first match wins, so a name shared by a component and a map resolves to
                    // the component.
                    var c = Configuration.conf.layout.components.FirstOrDefault(x => x.name == name);
                    if (c != null) { instance = c.status; member = c; kind = "component"; break; }
                    var o = Configuration.conf.odometries.FirstOrDefault(x => x.name == name);
                    if (o != null) { member = instance = o.GetInstance(); kind = "odometry"; break; }
                    var p = Configuration.conf.positioning.FirstOrDefault(x => x.name == name);
                    if (p != null) { member = instance = p.GetInstance(); kind = "positioning"; }
                    break;
            }
            // The error object is returned only when the name matched none of the fixed names or
            // configured objects.
            if (kind == null) return new { error = $"no object named '{name}'" };

            return new
            {
                name,
                kind,
                type = member?.GetType().Name ?? instance?.GetType().Name,
                instanceType = instance?.GetType().Name,
                status = StatusMembers(instance),
                actions = ActionMembers(member),
                callPrefix = member == null ? null : name,
                // every public method /call can reach, the list an agent dispatches on
                callables = member == null ? Array.Empty<CallableInfo>() : Callables(member.GetType()),
            };
        }

        // ------------------------------- API index -------------------------------

        static readonly ConcurrentDictionary<MemberInfo, (string Name, string Desc)> memberDocs = new(); // I18N Name/Description of status & action members, cached per member info

        /// <summary>
        /// Resolves a member's display name and description from I18N attributes, cached per
        /// MemberInfo for the life of the process. A locale change after a member's first lookup is
        /// therefore not reflected for that member.
        /// </summary>
        static (string Name, string Desc) DocOf(MemberInfo mi)
        {
            return memberDocs.GetOrAdd(mi, m =>
            {
                try
                {
                    // I18N [Document] translations declared in code:
                    // pick the current locale, fall back to the attribute itself, then empty.
                    var locale = I18N.Locale ?? "default";
                    // Locale matching is a prefix test: with I18N.Locale "zh-CN", a translation
                    // declared for "zh" matches. With no locale set, only a translation whose
                    // locale is a prefix of "default" can match.
                    var translated = m.GetCustomAttributes<I18N.DocumentTranslationAttribute>(true).FirstOrDefault(t => t.locale != null && locale.StartsWith(t.locale));
                    if (translated != null) return (translated.Name, translated.Description);
                    var doc = m.GetCustomAttribute<I18N.DocumentAttribute>(true);
                    // Falls back to the plain Document attribute. With no attribute, both parts
                    // are null, and callers then use the member's own name.
                    return (doc?.Name, doc?.Description);
                }
                catch { return (null, null); }
            });
        }

        // status values are shown raw when they are printable scalars, else ToString()
        static object StatusValue(object v)
        {
            // Enums become their names and primitives, strings and decimals stay as they are for
            // JSON. Everything else, such as DateTime, arrays or structs, is reduced to its
            // ToString text, so nested objects are never serialized field by field.
            if (v == null) return null;
            var t = v.GetType();
            if (t.IsEnum) return v.ToString();
            if (t.IsPrimitive || v is string || v is decimal) return v;
            return v.ToString();
        }

        /// <summary>
        /// Fields are listed before properties, each in reflection order. A getter or field read
        /// that throws becomes a string such as "&lt;TargetInvocationException&gt;" for that entry,
        /// so one failing member does not fail the whole response.
        /// </summary>
        static object[] StatusMembers(object o)
        {
            if (o == null) return Array.Empty<object>();
            var t = o.GetType();
            var list = new List<object>();
            foreach (var f in t.GetFields(MemberFlags).Where(f => Attribute.IsDefined(f, typeof(CartDefinition.StatusMember))))
            {
                object v;
                try { v = f.GetValue(f.IsStatic ? null : o); } catch (Exception e) { v = $"<{e.GetType().Name}>"; }
                var doc = DocOf(f);
                list.Add(new { name = f.Name, displayName = doc.Name ?? f.Name, description = doc.Desc, value = StatusValue(v) });
            }
            // Indexed properties are skipped because reading them needs arguments. Static
            // properties are read with a null target.
            foreach (var p in t.GetProperties(MemberFlags).Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && Attribute.IsDefined(p, typeof(CartDefinition.StatusMember))))
            {
                object v;
                try { v = p.GetValue(p.GetGetMethod().IsStatic ? null : o); } catch (Exception e) { v = $"<{e.GetType().Name}>"; }
                var doc = DocOf(p);
                list.Add(new { name = p.Name, displayName = doc.Name ?? p.Name, description = doc.Desc, value = StatusValue(v) });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Lists [MethodMember] methods with parameter names and short type names. Unlike
        /// Callables, these are not filtered by string convertibility.
        /// </summary>
        static object[] ActionMembers(object o)
        {
            if (o == null) return Array.Empty<object>();
            return o.GetType().GetMethods(MemberFlags)
                .Where(m => Attribute.IsDefined(m, typeof(CartDefinition.MethodMember))).Select(m =>
                {
                    var doc = DocOf(m);
                    return new { method = m.Name, displayName = doc.Name ?? m.Name, description = doc.Desc, args = m.GetParameters().Select(p => new { name = p.Name, type = TypeName(p.ParameterType) }).ToArray() };
                }).ToArray();
        }

        // Every public method /call can reach on one type; built once per type and cached.
        static readonly ConcurrentDictionary<Type, CallableInfo[]> callableCache = new();

        /// <summary>
        /// Callable lists are built once per Type. ConcurrentDictionary.GetOrAdd may run
        /// BuildCallables more than once under concurrent first requests, but only one result is
        /// kept.
        /// </summary>
        static CallableInfo[] Callables(Type t)
        {
            return callableCache.GetOrAdd(t, BuildCallables);
        }

        // String conversion of one parameter: right for /call, whose args arrive as strings.
        static bool StringConvertible(Type pt)
        {
            // Strings, primitives, enums and decimal are accepted directly. Any other type passes
            // only if its TypeDescriptor converter accepts strings, which is the same converter
            // CallReflection uses, so the listing matches what /call can convert.
            if (pt == typeof(string) || pt.IsPrimitive || pt.IsEnum || pt == typeof(decimal)) return true;
            try { return TypeDescriptor.GetConverter(pt).CanConvertFrom(typeof(string)); } catch { return false; }
        }

        /// <summary>
        /// Short readable type names for the inventory. Arrays and generics recurse, so
        /// List&lt;int&gt;[] prints as "List&lt;int&gt;[]" and Dictionary&lt;string,int&gt; as
        /// "Dictionary&lt;string,int&gt;". Other types print their bare Name without namespace.
        /// </summary>
        static string TypeName(Type t)
        {
            if (t == typeof(void)) return "void";
            if (t == typeof(int)) return "int";
            if (t == typeof(long)) return "long";
            if (t == typeof(float)) return "float";
            if (t == typeof(double)) return "double";
            if (t == typeof(bool)) return "bool";
            if (t == typeof(string)) return "string";
            if (t == typeof(byte)) return "byte";
            if (t.IsArray) return TypeName(t.GetElementType()) + "[]";
            if (t.IsGenericType) return t.Name.Split('`')[0] + "<" + string.Join(",", t.GetGenericArguments().Select(TypeName)) + ">";
            return t.Name;
        }

        /// <summary>
        /// Builds the list of methods /call can invoke on one type, marking overloads that /call
        /// would never select.
        /// </summary>
        static CallableInfo[] BuildCallables(Type t)
        {
            // exact-name lookup tables first: shadow/overload detection
            var byName = new Dictionary<string, MethodInfo>();
            // Repeats CallReflection's lookup order (public statics first, then all public
            // methods) and keeps the first method per lower-cased name. That entry is the method
            // /call would pick for that name.
            foreach (var ms in t.GetMethods(BindingFlags.Static | BindingFlags.Public).Concat(t.GetMethods()).ToArray())
                if (!byName.ContainsKey(ms.Name.ToLower()))
                    byName[ms.Name.ToLower()] = ms;

            var list = new List<CallableInfo>();
            // Candidates use MemberFlags, so flattened base statics are included alongside
            // instance methods.
            foreach (var m in t.GetMethods(MemberFlags))
            {
                // Property accessors, operators and other special-name methods are skipped, as are
                // generic methods, because /call cannot supply type arguments.
                if (m.IsSpecialName || m.IsGenericMethodDefinition || m.ContainsGenericParameters) continue;
                // Methods inherited from object or MarshalByRefObject (ToString, GetHashCode and
                // similar) are left out to keep the list focused on the type's own surface.
                if (m.DeclaringType == typeof(object) || m.DeclaringType == typeof(MarshalByRefObject)) continue;

                var ps = m.GetParameters();
                // ref, out and pointer parameters cannot be produced from strings, so such methods
                // are excluded.
                if (ps.Any(p => p.ParameterType.IsByRef || p.ParameterType.IsPointer)) continue;
                // A method is listed only when every parameter passes StringConvertible. A
                // parameterless method always passes.
                if (ps.All(p => StringConvertible(p.ParameterType)) == false) continue;

                var doc = DocOf(m);
                list.Add(new CallableInfo
                {
                    method = m.Name,
                    name = doc.Name ?? m.Name,
                    desc = doc.Desc,
                    member = Attribute.IsDefined(m, typeof(CartDefinition.MethodMember)),
                    isStatic = m.IsStatic,
                    declaring = m.DeclaringType?.Name,
                    args = ps.Select(p => new CallableArg { name = p.Name, type = TypeName(p.ParameterType), optional = p.HasDefaultValue, @default = p.HasDefaultValue ? (p.DefaultValue?.ToString() ?? "null") : null }).ToArray(),
                    returns = TypeName(m.ReturnType),
                    shadowed = byName.TryGetValue(m.Name.ToLower(), out var best) && best != m,
                });
            }
            // Order: [MethodMember] actions first, then methods declared on the type itself before
            // inherited ones, then by name ignoring case.
            return list.OrderByDescending(c => c.member).ThenBy(c => c.declaring == t.Name ? 0 : 1).ThenBy(c => c.method, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Serialized description of one /call-reachable method. Fields are public so Newtonsoft
        /// writes them under these exact names.
        /// </summary>
        public class CallableInfo
        {
            public string method;
            public string name;
            public string desc;
            public bool member;
            public bool isStatic;
            public string declaring;
            public CallableArg[] args;
            public string returns;
            public bool shadowed;
        }

        /// <summary>
        /// default holds the default value as text, with "null" for a null default and null when
        /// the parameter is not optional.
        /// </summary>
        public class CallableArg
        {
            public string name;
            public string type;
            public bool optional;
            public string @default;
        }

        // One served route: name/desc come from the [I18N.Document] attribute on its handler, query
        // parameter names/types from the handler's query type, source = assembly that registered it.
        public class RouteInfo
        {
            public string method;
            public string path;
            public string group;
            public string source;         // assembly display name: DetourCore / DetourLite / DetourDance / plugin
            public RouteQuery[] query;
            public string body;           // POST body kind: text, bytes or the body type name; null = no request body
            public string name;           // [I18N.Document] display name of the handler
            public string desc;           // [I18N.Document] Description; handlers registered without one show as undocumented
            /// <summary>
            /// True when the handler's attribute supplied a name or a description. Routes without
            /// one are counted and tagged as undocumented.
            /// </summary>
            public bool documented;
            /// <summary>
            /// Example URL. DescribeHandler sets it from the attribute's Content when given;
            /// otherwise BuildApiList builds one from the path and empty query parameters.
            /// </summary>
            public string example;
        }

        public class RouteQuery
        {
            public string name;
            public string type;
        }

        /// <summary>
        /// Classes listed as static /call subjects in the inventory. Only their static callables
        /// are shown, since /call has no instance of them.
        /// </summary>
        static readonly Type[] staticSubjects = { typeof(DetourLib), typeof(Configuration), typeof(CartLocation) };

        /// <summary>
        /// Rendered GroundTex tiles keyed by keyframe id. Each value pairs the bitmap with the
        /// gtexTouch tick of its last use, which drives least-recently-used eviction.
        /// </summary>
        static readonly ConcurrentDictionary<long, ValueTuple<SoftwareBitmap, long>> gtexTiles = new(); // bitmap per keyframe, with last-use tick
        /// <summary>
        /// Global use counter, incremented atomically on every tile request, so a larger tick means
        /// more recent use.
        /// </summary>
        static long gtexTouch = 0;

        /// <summary>
        /// Static path, description and example table used by IndexHtml and EnumerateRoutes.
        /// IndexHtml slices it by position (first 6, next 9, one, three, then the rest), so
        /// inserting or reordering entries moves rows between its sections.
        /// </summary>
        static readonly (string Path, string Desc, string Example)[] routeTable =
        {
            ("/api/agent", "this index page (HTML)", "/api/agent"),
            ("/api/agent/skills", "agent usage guide (markdown)", "/api/agent/skills"),
            ("/api/agent/version", "compile info text", "/api/agent/version"),
            ("/api/agent/routes", "list all agent routes (JSON)", "/api/agent/routes"),
            ("/api/agent/api_list", "live inventory: every served route + every /call-reachable method per object (JSON)", "/api/agent/api_list"),
            ("/api/agent/api_list.html", "same inventory as a filterable HTML page with the redundancy review tags", "/api/agent/api_list.html"),
            ("/api/agent/status", "consolidated state JSON: pos, paused, sensors, locators, last diagnosis, logSeq", "/api/agent/status"),
            ("/api/agent/pos", "current cart pose JSON (mirror /getPos)", "/api/agent/pos"),
            ("/api/agent/regcore", "registration backend, plus the guru.shadowRegCore backend's running comparison against it", "/api/agent/regcore"),
            ("/api/agent/stat", "DetourLib.DumpStat() (text)", "/api/agent/stat"),
            ("/api/agent/conf", "full Configuration JSON (mirror /getConf)", "/api/agent/conf"),
            ("/api/agent/sensors", "JSON list of layout components + status", "/api/agent/sensors"),
            ("/api/agent/locators", "JSON list of positioning systems (maps)", "/api/agent/locators"),
            ("/api/agent/odometries", "JSON list of odometries", "/api/agent/odometries"),
            ("/api/agent/members?name=", "one object's [StatusMember] values + [MethodMember] actions (what the WinUI status/action panels show)", "/api/agent/members?name=mainmap"),
            ("/api/agent/maps", "JSON map summaries with pngHint", "/api/agent/maps"),
            ("/api/agent/log?n=&sinceId=&tag=", "recent diagnosis lines as JSON", "/api/agent/log?n=50"),
            ("/api/agent/workspace.png?scale=0.04", "PNG: workspace rendered by D.drawer", "/api/agent/workspace.png?scale=0.04"),
            ("/api/agent/sensor.png?name=&size=600&range=0", "PNG: per-sensor render (Lidar2D supported)", "/api/agent/sensor.png?name=lidar1&size=800"),
            ("/api/agent/map.png?centerX=&centerY=&scale=&width=&height=&showKeypoints=", "PNG: LidarMap render (auto-fit if scale=0)", "/api/agent/map.png?width=600&height=600&showKeypoints=true"),
            ("/api/agent/pause", "pause SLAM", "/api/agent/pause"),
            ("/api/agent/resume", "resume SLAM", "/api/agent/resume"),
            ("/api/agent/relocalize", "trigger global relocalization", "/api/agent/relocalize"),
            ("/api/agent/dumpWorkspace?reason=", "dump workspace snapshot to disk", "/api/agent/dumpWorkspace?reason=agent-debug"),
            ("/api/agent/loadMap?name=&fn=", "load map file into named locator", "/api/agent/loadMap?name=mainmap&fn=mainmap.2dlm"),
            ("/api/agent/saveMap?name=&fn=&saveconf=", "save named locator's map; saveconf updates detour.json", "/api/agent/saveMap?name=mainmap&fn=mainmap.2dlm"),
            ("/api/agent/switchSLAMMode?name=&update=&dynamicMap=", "switch a map (or all) between update/production/dynamic", "/api/agent/switchSLAMMode?name=mainmap&update=true"),
            ("/api/agent/switchPosMatch?name=&disabled=", "enable/disable a map for positioning", "/api/agent/switchPosMatch?name=ceilmap&disabled=false"),
            ("/api/agent/setLocation?x=&y=&th=&z=&alt=&azi=&label=&labelType=&preferredKfId=", "force-set cart location", "/api/agent/setLocation?x=0&y=0&th=0"),
            ("/api/agent/set?path=&val=&nosave=", "reflect-set any setting (mirror /set). nosave=1 keeps in-memory only", "/api/agent/set?path=guru.dumpLocation&val=true&nosave=1"),
            ("/api/agent/call?cmd=Subject.method(arg1,arg2)", "reflective call into any class/instance method (mirror /call)", "/api/agent/call?cmd=mainmap.SwitchMode(1)"),
            ("/api/agent/gtex/state?name=&local=", "raw GTex camera/using/registered keyframe telemetry for Clumsy track projection", "/api/agent/gtex/state?name=ground&local=12"),
            ("/api/agent/gtex/kf.raw?name=&id=", "320x320 grayscale GTex keyframe bytes for external endpoint registration", "/api/agent/gtex/kf.raw?name=ground&id=1"),
        };

        /// <summary>
        /// Sensor list built as dictionaries, so non-Lidar components omit the Lidar keys entirely
        /// instead of sending them as nulls. hasFrame is false when the status object is missing.
        /// </summary>
        static object BuildSensors()
        {
            return Configuration.conf.layout.components.Select(c =>
            {
                var d = new Dictionary<string, object>
                {
                    ["name"] = c.name,
                    ["type"] = c.GetType().Name,
                    ["x"] = c.x,
                    ["y"] = c.y,
                    ["th"] = c.th,
                };
                if (c is Lidar2D lidar)
                {
                    var stat = lidar.GetStatus<Lidar2DStat>();
                    d["status"] = stat?.status;
                    d["tick"] = stat?.lidar_tick;
                    d["interval_ms"] = stat?.interval;
                    d["validPoints"] = stat?.validPoints;
                    d["hasFrame"] = stat?.lastCapture != null;
                    d["imageHint"] = "/api/agent/sensor.png?name=" + c.name;
                }
                return d;
            }).ToArray();
        }

        /// <summary>
        /// Same locator projection as the locators array in BuildStatus, with SummarizeLocator
        /// supplying the kfs, mode and disabled summary.
        /// </summary>
        static object BuildLocators()
        {
            return Configuration.conf.positioning.Select(p => new
            {
                name = p.name,
                type = p.GetType().Name,
                info = SummarizeLocator(p),
            }).ToArray();
        }

        /// <summary>
        /// Keyframe projection for track state. A null keyframe yields null. labeled is true if
        /// either the XY or the heading is labeled, and connected is copied into an array at call
        /// time.
        /// </summary>
        static object GtexKeyframeDto(GroundTexKeyframe kf)
        {
            if (kf == null) return null;
            return new
            {
                id = kf.id,
                x = kf.x,
                y = kf.y,
                th = kf.th,
                st_time = kf.st_time,
                l_step = kf.l_step,
                labeled = kf.labeledXY || kf.labeledTh,
                connected = kf.connected.ToArray(),
            };
        }

        // raw GroundTex tracking facts: map summary, VO odometry/camera, the VO reference keyframe, the
        // last registered and compared map keyframes, registration telemetry, cart pose and nearby keyframes
        static object BuildGtexTrackState(string name, int localCount)
        {
            // A blank name selects the first GroundTex map in configuration order. A non-blank
            // name must match exactly or the error object is returned.
            var set = Configuration.conf.positioning.OfType<GroundTexMapSettings>().FirstOrDefault(p => string.IsNullOrWhiteSpace(name) || p.name == name);
            if (set == null) return new { error = $"no GroundTex map named '{name}'" };

            var map = (GroundTexMap)set.GetInstance();
            // Telemetry carries the ids of the last template and compared keyframes. Ids missing
            // from the points dictionary leave registered or compared null, and those serialize as
            // null.
            var telemetry = map.GetRegistrationTelemetry();
            map.points.TryGetValue(telemetry.templateId, out var registered);
            map.points.TryGetValue(telemetry.comparedId, out var compared);
            // The VO odometry is the first GroundTex VO setting whose correlatedMap names this
            // map. Without one, the odometry, camera and reference fields are null.
            var voSettings = Configuration.conf.odometries.OfType<GroundTexVOSettings>().FirstOrDefault(p => p.correlatedMap == set.name);
            var vo = voSettings?.GetInstance() as GroundTexVO;
            var reference = vo?.reference;
            // Nearby keyframes are centred on the VO reference keyframe when present, else on the
            // last registered one. With neither, the local list is empty.
            var center = reference ?? registered;

            // Clamps the nearby count to 1..64 with a default of 12. For example, local=100 gives
            // 64 and local=0 or -3 gives 12.
            localCount = Math.Max(1, Math.Min(localCount <= 0 ? 12 : localCount, 64));
            // Sorts every keyframe by distance to the centre on each request and takes the closest
            // localCount. The centre keyframe itself, at distance zero, comes first.
            object[] local = center == null
                ? Array.Empty<object>()
                : map.points.Values.OrderBy(k => LessMath.dist(center.x, center.y, k.x, k.y)).Take(localCount).Select(GtexKeyframeDto).ToArray();

            var pos = CartLocation.latest;
            return new
            {
                schema = "detour-gtex-state/1",
                time = G.watch.TimeStampMillis,
                map = new
                {
                    name = set.name,
                    filename = set.filename,
                    allowUpdate = set.allowUpdate,
                    viewField = set.viewField,
                    kfs = map.points.Count,
                    status = map.status,
                    outOfMap = map.outOfMap,
                    badStreak = map.badStreak,
                    freshness = map.freshness,
                },
                odometry = voSettings?.name,
                camName = voSettings?.camName,
                usingCamera = vo?.usingCamera,
                cameraSwitchState = vo?.cameraSwitchState,
                reference = GtexKeyframeDto(reference),
                registered = GtexKeyframeDto(registered),
                compared = GtexKeyframeDto(compared),
                telemetry = telemetry.templateId < 0 ? null : telemetry,
                pos = pos == null ? null : new { x = pos.x, y = pos.y, th = pos.th, st_time = pos.st_time, l_step = pos.l_step },
                local,
            };
        }

        /// <summary>
        /// Returns the stored cropped image bytes without conversion. Map or keyframe lookup
        /// failures, and keyframes with no image, answer with a text/plain message instead.
        /// </summary>
        static BytesWithContentType GetGtexKeyframeRaw(string name, int id)
        {
            var set = Configuration.conf.positioning.OfType<GroundTexMapSettings>().FirstOrDefault(p => string.IsNullOrWhiteSpace(name) || p.name == name);
            if (set == null)
                return new BytesWithContentType { bytes = Encoding.UTF8.GetBytes($"no GroundTex map named '{name}'"), contentType = "text/plain" };

            var map = (GroundTexMap)set.GetInstance();
            if (!map.points.TryGetValue(id, out var kf) || kf.CroppedImage == null)
                return new BytesWithContentType { bytes = Encoding.UTF8.GetBytes($"GroundTex keyframe {id} not found in {set.name}"), contentType = "text/plain" };

            return new BytesWithContentType { bytes = kf.CroppedImage, contentType = "application/octet-stream" };
        }

        // grayscale keyframe image as an RGBA bitmap, cached by keyframe id with a last-use tick
        static SoftwareBitmap GtexTile(GroundTexKeyframe kf)
        {
            // The tick is taken before the cache lookup, so both hits and new insertions record
            // the current use for eviction.
            var tick = System.Threading.Interlocked.Increment(ref gtexTouch);
            if (gtexTiles.TryGetValue(kf.id, out var hit))
            {
                // On a hit, only the tick is refreshed. The same bitmap instance is shared by
                // every render that uses this keyframe.
                gtexTiles[kf.id] = (hit.Item1, tick);
                return hit.Item1;
            }
            var img = kf.CroppedImage;
            var size = RegCore.AlgoSize;
            // A missing image, or one shorter than AlgoSize squared bytes, yields null.
            // RenderGtexMap then skips that keyframe instead of drawing a partial tile.
            if (img == null || img.Length < size * size) return null;
            // Expands grayscale to 4 bytes per pixel: the gray value goes into the first three
            // channels and the fourth is set to 255.
            var data = new byte[size * size * 4];
            // horizontal mirror (column i = source column size-1-i) converts the stored X-flipped
            // image to world orientation
            for (int y = 0; y < size; y++)
            {
                int row = y * size;
                for (int i = 0; i < size; i++)
                {
                    // Reads from the mirrored column. With size 4, output columns 0,1,2,3 take
                    // source columns 3,2,1,0 in the same row.
                    var g = img[row + (size - 1 - i)];
                    int o = (row + i) * 4;
                    data[o] = data[o + 1] = data[o + 2] = g;
                    data[o + 3] = 255;
                }
            }
            SoftwareBitmap bmp = new(size, size, data);
            // At 96 cached tiles the 8 with the oldest ticks are removed before the new tile is
            // inserted, so the cache drops back to 89 entries and then grows again.
            if (gtexTiles.Count >= 96) // evict the 8 least recently used tiles
                foreach (var k in gtexTiles.ToArray().OrderBy(p => p.Value.Item2).Take(8))
                    gtexTiles.TryRemove(k.Key, out _);
            gtexTiles[kf.id] = (bmp, tick);
            return bmp;
        }

        // top-down GroundTex keyframe map: each tile is the keyframe's image drawn at its pose and
        // rotated by its th. centerX/Y world mm at the image center, scale px/mm, name filters maps.
        static SoftwareBitmap RenderGtexMap(string name, float centerX, float centerY, float scale, int width, int height)
        {
            // The canvas starts with every pixel set to the value 0u, and tiles are drawn over it.
            SoftwareBitmap img = new(width, height, 0u);
            // A non-positive scale falls back to 0.05 px/mm, which avoids a collapsed or mirrored
            // projection.
            if (scale <= 0) scale = 0.05f;
            foreach (var set in Configuration.conf.positioning.OfType<GroundTexMapSettings>().Where(p => String.IsNullOrEmpty(name) || p.name == name))
            {
                var map = (GroundTexMap)set.GetInstance();
                var kfs = map.points.Values.ToArray();
                // half is the map's viewField converted to pixels. For example, viewField 200 at
                // 0.05 px/mm gives 10 px. It serves as the culling margin and as the tile extent
                // passed to the draw call.
                float half = (float)(set.viewField * scale);
                foreach (var kf in kfs)
                {
                    // World to image: x grows right and y is negated so world +y points up. With
                    // centre (0,0), scale 0.05 and a 600×600 image, a keyframe at (1000,500) lands
                    // at (350,275).
                    float sx = (kf.x - centerX) * scale + width / 2f;
                    float sy = -(kf.y - centerY) * scale + height / 2f;
                    // Skips keyframes whose centre lies more than half a tile outside the image,
                    // so tiles that could still overlap an edge are kept.
                    if (sx < -half || sx > width + half || sy < -half || sy > height + half) continue;
                    var tile = GtexTile(kf);
                    if (tile != null)
                        img.DrawBitmapTransformed(tile, sx, sy, half, half, -kf.th, 0.95f);
                }
            }
            return img;
        }

        /// <summary>
        /// Same paused probe as in BuildStatus. A null instance throws inside the try when GetType
        /// is called, so it also reports false.
        /// </summary>
        static object BuildOdometries()
        {
            return Configuration.conf.odometries.Select(o => {
                var inst = o.GetInstance();
                bool paused = false;
                try
                {
                    // odometries have no shared 'pause' field; read an optional one by reflection
                    paused = (bool)(inst.GetType().GetField("pause")?.GetValue(inst) ?? false);
                }
                catch { }
                return new
                {
                    name = o.name,
                    type = o.GetType().Name,
                    paused,
                };
            }).ToArray();
        }

        // every named positioning system with whatever its instance reports about itself, plus a PNG hint
        static object BuildMapsInfo()
        {
            // Every entry gets the same fixed PNG hint, which has no per-map query parameters.
            return Configuration.conf.positioning.Select(s => new {
                name = s.name,
                type = s.GetType().Name,
                info = SummarizeLocator(s),
                pngHint = "/api/agent/map.png?width=600&height=600",
            }).ToArray();
        }

        // Locators (Lidar map / GroundTex map) don't share an interface today; pull a loose
        // summary off whatever instance shape they expose. Anything unknown becomes null.
        static object SummarizeLocator(object pos)
        {
            // Works on any positioning setting by reflection: GetInstance produces the live
            // locator, and the size comes from a dictionary field named frames or points. Any
            // exception in the summary is returned as {error} for that locator instead of failing
            // the whole list.
            try
            {
                var instance = pos.GetType().GetMethod("GetInstance")?.Invoke(pos, null);
                if (instance == null) return null;

                int size = 0;
                var frames = instance.GetType().GetField("frames", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                            ?? instance.GetType().GetField("points", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Only IDictionary values are counted. A frames or points field of another
                // collection type leaves kfs at 0.
                if (frames?.GetValue(instance) is System.Collections.IDictionary d) size = d.Count;

                var modeField = instance.GetType().GetField("mode", BindingFlags.Public | BindingFlags.Instance);
                // mode is read from the instance first, then from the settings object. Because "as
                // int?" only accepts a boxed int, an enum-typed or other non-int mode field yields
                // null.
                int? mode = (modeField?.GetValue(instance) as int?)
                              ?? (pos.GetType().GetField("mode", BindingFlags.Public | BindingFlags.Instance)?.GetValue(pos) as int?);

                // disabled is read only through the Locator base class. Instances of other types
                // report false.
                bool disabled = (instance as Locator)?.disabled ?? false;

                return new { kfs = size, mode, disabled };
            }
            catch (Exception e)
            {
                return new { error = e.Message };
            }
        }

        // — workspace renderer (PNG).
        static BytesWithContentType RenderWorkspace(float scale)
        {
            // A non-positive scale falls back to 0.04, and rendering and encoding are left to
            // WorkspacePainter.
            if (scale <= 0) scale = 0.04f;
            return new BytesWithContentType {
                bytes = DetourCore.Debug.WorkspacePainter.RenderWorkspacePng("agent get workspace", scale),
                contentType = "image/png",
            };
        }

        // GET /api/agent/sensor.png?name=<sensor>[&size=600][&range=0]
        //
        // Renders the sensor's latest frame top-down: a black background with seven concentric rings
        // and cross-hair axes, the points as green dots, and the sensor origin marked in red.
        //
        // `range` defaults to 0, which asks for auto-scaling from the frame max — good for arbitrary
        // sensors where we don’t know the device’s nominal range. Pass a positive mm value to override.
        static BytesWithContentType RenderSensor(string name, int size, float range)
        {
            // Sensor names match exactly and case-sensitively. Failure answers are text/plain, so
            // clients should check the content type before decoding an image.
            var c = Configuration.conf.layout.components.FirstOrDefault(p => p.name == name);
            if (c == null)
                return new BytesWithContentType { bytes = Encoding.UTF8.GetBytes($"no sensor named '{name}'"), contentType = "text/plain" };

            if (c is Lidar2D l)
                return RenderLidar2D(l, size, range);

            return new BytesWithContentType
            {
                bytes = Encoding.UTF8.GetBytes($"sensor '{name}' is {c.GetType().Name}, image rendering not supported via this endpoint"),
                contentType = "text/plain",
            };
        }

        static BytesWithContentType RenderLidar2D(Lidar2D l, int size, float requestedRange)
        {
            // Uses the last captured frame from the Lidar2D status. A missing status or frame
            // leads to the "no frame" image below, not to an error.
            var stat = l.GetStatus<Lidar2DStat>();
            var frame = stat?.lastCapture;

            using var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);

                using var ringPen = new Pen(Color.FromArgb(60, 70, 70, 70));
                // Rings have fixed pixel radii of size·r/16 (with size 600: 37, 75, …, 262 px).
                // Because range maps to half the image width, ring r marks a distance of r·range/8
                // mm.
                for (int r = 1; r <= 7; r++)
                    g.DrawEllipse(ringPen, size / 2 - size * r / 16, size / 2 - size * r / 16, size * r / 8, size * r / 8);
                g.DrawLine(new Pen(Color.FromArgb(120, 80, 80, 80)), 0, size / 2, size, size / 2);
                g.DrawLine(new Pen(Color.FromArgb(120, 80, 80, 80)), size / 2, 0, size / 2, size);

                // Without points the response is still a PNG, showing only the grid and a "no
                // frame" label.
                if (frame?.original == null || frame.original.Length == 0)
                {
                    g.DrawString($"{l.name}: no frame", new Font(FontFamily.GenericMonospace, 10), Brushes.OrangeRed, 10, 10);
                    using var noframe = new MemoryStream();
                    bmp.Save(noframe, ImageFormat.Png);
                    return new BytesWithContentType { bytes = noframe.ToArray(), contentType = "image/png" };
                }

                // pick range: explicit if > 0, else auto from frame amplitude + 10 % margin
                var pts = frame.original;
                float range = requestedRange;
                if (range <= 0)
                {
                    // Auto-range takes the distance of the farthest point. It compares squared
                    // lengths and takes a square root only when the maximum grows.
                    for (int i = 0; i < pts.Length; i++)
                    {
                        float d2 = pts[i].X * pts[i].X + pts[i].Y * pts[i].Y;
                        if (d2 > range * range) range = (float)Math.Sqrt(d2);
                    }
                    // Adds a 10% margin and keeps at least 1 mm, so a frame with every point at
                    // the origin does not divide by zero. For example, a farthest point at
                    // (3000,4000) gives 5000 mm and then a range of 5500 mm.
                    range = Math.Max(range, 1f) * 1.1f;
                }
                // Pixels per mm, chosen so that range reaches the image edge from the centre.
                float scale = size * 0.5f / range;

                using var ptBrush = new SolidBrush(Color.LimeGreen);
                for (int i = 0; i < pts.Length; i++)
                {
                    // The image y axis is flipped so that sensor +Y is drawn upward. Each point is
                    // a 2×2 px square centred on its position.
                    float x = size * 0.5f + pts[i].X * scale;
                    float y = size * 0.5f - pts[i].Y * scale;
                    g.FillRectangle(ptBrush, x - 1, y - 1, 2, 2);
                }

                g.FillEllipse(Brushes.Red, size / 2f - 3, size / 2f - 3, 6, 6);
                // stat is non-null here because a frame was read from it. The caption shows the
                // point count, the range actually used and the lidar tick.
                g.DrawString($"{l.name} pts={pts.Length} range≈{range:0}mm tick={stat.lidar_tick}", new Font(FontFamily.GenericMonospace, 9), Brushes.White, 6, size - 18);
            }

            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return new BytesWithContentType { bytes = ms.ToArray(), contentType = "image/png" };
        }

        // Dispatch a public instance or static method by name, supplying string args that
        // get converted via each parameter's type converter:
        //   mainmap.SwitchMode(1)                      — method on a named component/odometry/positioning instance
        //   DetourLib.Relocalize()                     — static method, subject resolved as a class name
        static string CallReflection(string cmd)
        {
            try
            {
                // The first dot separates the subject from the call. For example,
                // "mainmap.SwitchMode(1)" gives subject "mainmap" and rest "SwitchMode(1)". A
                // subject itself therefore cannot contain a dot.
                int dot = cmd.IndexOf('.');
                if (dot < 0) return Json(new { error = "cmd must be 'Subject.method(arg1,arg2)'" });
                string subject = cmd[..dot], rest = cmd[(dot + 1)..];
                int paren = rest.IndexOf('(');
                string action = rest;
                string[] args = null;
                if (paren != -1)
                {
                    // The method name is lower-cased for case-insensitive matching. Arguments are
                    // the text between "(" and the trailing ")", split on commas with empty pieces
                    // dropped. So "f()" yields zero arguments, "f(a,,b)" yields two, and no
                    // argument can itself contain a comma.
                    action = rest[..paren].ToLower();
                    args = rest[(paren + 1)..].TrimEnd(')').Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
                }

                // find the object instance matching the name (or a class by name)
                object obj = FindSubject(subject);
                // A configured object supplies its runtime type. Otherwise a type of this
                // executing assembly is matched by name ignoring case, and obj stays null, so only
                // static methods can succeed.
                Type type = obj?.GetType() ?? Assembly.GetExecutingAssembly().GetTypes().FirstOrDefault(p => p.Name.ToLower() == subject.ToLower());
                if (type == null) return Json(new { error = $"subject {subject} not found" });

                // statics first, then instance members
                MethodInfo mi = type.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(type.GetMethods()).FirstOrDefault(p => p.Name.ToLower() == action);
                if (mi == null) return Json(new { error = $"subject {subject} has no method {action}" });

                object[] callArgs;
                if (args == null)
                    callArgs = Array.Empty<object>();
                else
                {
                    // The argument count is checked only when parentheses were given. Optional
                    // parameters are not filled in, so every parameter must be passed explicitly.
                    if (mi.GetParameters().Length != args.Length)
                        return Json(new { error = $"require {mi.GetParameters().Length} args, got {args.Length}" });
                    callArgs = new object[args.Length];
                    for (int i = 0; i < args.Length; i++)
                        callArgs[i] = TypeDescriptor.GetConverter(mi.GetParameters()[i].ParameterType).ConvertFromString(args[i]);
                }

                // An instance method reached through a class-only subject has no target, so Invoke
                // throws and the message is returned as {error}.
                var result = mi.Invoke(obj, callArgs);
                // The result is reduced to its ToString text. Null returns and void methods both
                // report "void".
                return Json(new { result = result?.ToString() ?? "void" });
            }
            catch (Exception ex) { return Json(new { error = ex.Message }); }
        }

        // Set any field by path.
        //   path=guru.dumpLocation              — named subject + field
        static string SetField(string path, string val, int nosave)
        {
            try
            {
                // Only the first two segments are used: "a.b.c" sets field b on subject a.
                var segs = path.Split('.');
                if (segs.Length < 2)
                    return Json(new { error = "path must be 'Subject.field'" });

                string subject = segs[0], field = segs[1];
                // guru, conf and chassis map to fixed configuration objects. Other names resolve
                // to settings objects, not runtime instances, so the change lands in what
                // Configuration.ToFile writes.
                object obj = subject switch
                { // fixed object names, a named component/odometry/positioning setting, or else a class name (statics)
                    "guru" => Configuration.conf.guru,
                    "conf" => Configuration.conf,
                    "chassis" => Configuration.conf.layout.chassis,
                    _ => FindSubjectForSet(subject),
                };

                // Falls back to a class of this assembly matched by name ignoring case, for static
                // fields. In that case obj stays null.
                Type type = obj?.GetType() ?? Assembly.GetExecutingAssembly().GetTypes().FirstOrDefault(p => p.Name.ToLower() == subject.ToLower());
                if (type == null) return Json(new { error = $"subject {subject} not found" });

                // Looks up a public instance field first, then a public static one. Properties are
                // not supported and give "no field".
                FieldInfo fi = type.GetField(field) ?? type.GetField(field, BindingFlags.Static | BindingFlags.Public);
                if (fi == null) return Json(new { error = $"no field {field}" });

                // Types whose converter accepts strings are assigned directly. Others are patched
                // through JSON: field offset with val {x:1} becomes the text {offset:{x:1}} and is
                // merged into the object by Newtonsoft.
                if (TypeDescriptor.GetConverter(fi.FieldType).CanConvertFrom(typeof(string)))
                    fi.SetValue(obj, TypeDescriptor.GetConverter(fi.FieldType).ConvertFromString(val));
                else
                    JsonConvert.PopulateObject($"{{{fi.Name}:{val}}}", obj);

                // Only nosave=0 saves. Any other value keeps the change in memory. Either way the
                // change is posted to Diagnosis and so appears in the log buffer.
                if (nosave == 0) /* include write back to detour.json by default */
                {
                    Diagnosis.Post($"AgentAPI set {path}={val}, also save to detour.json");
                    Configuration.ToFile("detour.json");
                }
                else
                    Diagnosis.Post($"AgentAPI set {path}={val}");
                return Json(new { success = true });
            }
            catch (Exception ex) { return Json(new { error = ex.Message }); }
        }

        // logical "subject" lookup: component → odometry → positioning.
        static object FindSubject(string name)
        {
            // /call resolution: components are returned as configured, while odometries and
            // positioning entries return their runtime instance, so methods run on the live
            // object. The first name match in this order wins.
            foreach (var c in Configuration.conf.layout.components) if (c.name == name) return c;
            foreach (var o in Configuration.conf.odometries) if (o.name == name) return o.GetInstance();
            foreach (var p in Configuration.conf.positioning) if (p.name == name) return p.GetInstance();
            return null;
        }

        static object FindSubjectForSet(string name)
        {
            // /set resolution returns settings objects for all three kinds, so assignments go to
            // configuration values rather than to runtime instances.
            foreach (var c in Configuration.conf.layout.components) if (c.name == name) return c;
            foreach (var o in Configuration.conf.odometries) if (o.name == name) return o;
            foreach (var p in Configuration.conf.positioning) if (p.name == name) return p;
            return null;
        }

        // pull a scalar out of a component's status object ("status" property, else "stat" field)
        static object TryGetStat(CartDefinition.LayoutDefinition.Component c, string field)
        {
            try
            {
                // The status object is taken from a "status" property, else a "stat" field. Then a
                // public field with the requested name is read. Any missing piece, or any
                // exception, gives null.
                var st = c.GetType().GetProperty("status")?.GetValue(c) ?? c.GetType().GetField("stat")?.GetValue(c);
                if (st == null) return null;
                return st.GetType().GetField(field)?.GetValue(st);
            }
            catch { return null; }
        }

        // print the route table for use by agents and humans (compatible with curl)
        static string EnumerateRoutes() => JsonConvert.SerializeObject(routeTable.Select(r => new { path = r.Path, desc = r.Desc, example = r.Example }).ToArray(), Formatting.Indented);

        /// <summary>
        /// Builds the static index page from routeTable, not from the live handler tables.
        /// </summary>
        static string IndexHtml()
        {
            var sb = new StringBuilder();

            // Renders one titled table of rows. When link is true, the path cell links to the
            // example URL. Text cells are HTML-encoded.
            void Section(string title, IEnumerable<(string Path, string Desc, string Example)> rows, bool link)
            {
                sb.Append($"<h2>{title}</h2><table><tr><th>Path</th><th>Purpose</th><th>Example</th></tr>");
                foreach (var (path, desc, example) in rows)
                {
                    string pathCell = link
                        ? $"<a href='{example}'><code>{WebUtility.HtmlEncode(path)}</code></a>"
                        : $"<code>{WebUtility.HtmlEncode(path)}</code>";
                    sb.Append($"<tr><td>{pathCell}</td><td>{WebUtility.HtmlEncode(desc)}</td><td><code>{WebUtility.HtmlEncode(example)}</code></td></tr>");
                }
                sb.Append("</table>");
            }

            sb.Append(@"<!doctype html><html><head><meta charset='utf-8'>
<title>Detour Agent API</title>
<style>
body { font-family: -apple-system,Segoe UI,sans-serif; max-width: 980px; margin: 24px auto; padding: 0 16px; color:#222; }
h1 { font-size: 22px; }
h2 { font-size: 16px; margin-top: 28px; color:#555; }
table { border-collapse: collapse; width: 100%; }
td, th { border-bottom: 1px solid #eee; padding: 6px 8px; vertical-align: top; font-size: 13px; }
th { text-align: left; background: #f7f7f7; }
code { background:#f3f3f3; padding:1px 4px; border-radius:3px; font-size: 12px;}
a { color: #1565c0; text-decoration: none; }
a:hover { text-decoration: underline; }
.kind { color:#888; font-size:12px; }
.note { background:#fffae6; padding:8px 12px; border-radius:4px; margin: 12px 0; font-size: 13px;}
</style></head><body>");
            sb.Append("<h1>Detour Agent API</h1>");
            sb.Append("<div class='note'><b>For agents:</b> read the full guide at ");
            sb.Append("<a href='/api/agent/skills'>/api/agent/skills</a>. ");
            sb.Append("All endpoints below also exist under their original names (e.g. <code>/getPos</code>, ");
            sb.Append("<code>/getMapPng</code>, <code>/call</code>, <code>/set</code>); the <code>/api/agent/*</code> ");
            sb.Append("namespace is the agent-friendly entry point with consistent naming.</div>");
            sb.Append($"<p><span class='kind'>version</span> <code>{WebUtility.HtmlEncode(G.CompileInfo ?? "?")}</code></p>");
            // Section boundaries are fixed counts into routeTable: entries 0–5, 6–14, 15, 16–18
            // and 19 onward.
            Section("Discovery", routeTable.Take(6), true);
            Section("State (read-only JSON)", routeTable.Skip(6).Take(9), true);
            Section("Log", routeTable.Skip(15).Take(1), true);
            Section("Imagery (PNG)", routeTable.Skip(16).Take(3), true);
            Section("Control (POST-like actions via GET)", routeTable.Skip(19), false);
            sb.Append("<h2>Skills directory</h2><ul><li><a href='/api/agent/skills'>/api/agent/skills</a> — full agent how-to (markdown)</li><li><a href='/api/agent/api_list'>/api/agent/api_list</a> — live inventory of every served route and every /call-reachable method (JSON; <a href='/api/agent/api_list.html'>HTML</a>)</li><li><a href='/api/agent/routes'>/api/agent/routes</a> — machine-readable route list (JSON)</li><li><a href='/api/agent/status'>/api/agent/status</a> — start here every time to refresh context</li></ul>");
            sb.Append("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns a fixed markdown manual. Inside this verbatim string, doubled quotes stand for
        /// single quote characters in the output.
        /// </summary>
        static string SkillsMarkdown()
        {
            return @"# Detour Agent API — Skills

This is the operating manual for an LLM/agent driving a running Detour instance. The HTTP surface
is the long-standing legacy route set (`/getPos`, `/getStat`, `/call`, `/set`, `/setLocation`,
`/switchSLAMMode`, ...) plus a small `/api/agent/*` set that adds things the legacy routes never had
(status snapshot, per-object members, log tail, sensor render, GTex telemetry, this list). The
`/api/agent/*` one-to-one mirrors of legacy routes were purged on 2026-09-07 (registration commented
out in source, marked `[purged ...]`; they answer 404).

## 1. Where to start

1. `GET /api/agent/api_list` — **the API list**: every HTTP route this process serves (legacy `/getPos`
   style, `/api/agent/*`, `/api/lite/*`, plugin routes), reflected live with query parameter names/types,
   plus every method you can reach through `/call` on every configured object (name, kind, type,
   method signatures, [MethodMember] flag). Each route's `name`/`desc` is the `[I18N.Document]`
   attribute on its handler, read at runtime, and `source` is the assembly (core or plugin) that
   registered it. Human view: `GET /api/agent` (= `/api/agent/api_list.html`, filterable).
   Ingest this first; it cannot drift from the running binary.
2. `GET /api/agent/status` — single JSON snapshot of *everything you usually want*:
   `version`, `paused`, `regcore`, `pos`, `lastDiagnosis`, `logSeq`, sensors (pose, status, tick,
   Lidar2D interval/validPoints/hasFrame/imageHint), locators (kfs/mode/disabled), odometries (paused).
   Re-poll this at the top of every interaction.
3. `GET /api/agent/members?name=<object>` — one object's live [StatusMember] values, its [MethodMember]
   actions, and `callables`: the full `/call`-reachable method list of that object.

## 2. Reading state

| What you need              | Endpoint                                   |
|----------------------------|---------------------------------------------|
| Current cart pose          | `/getPos`                                    |
| Map keyframe counts / mode | `/api/agent/status` → `locators[]`           |
| Sensor health & last tick  | `/api/agent/status` → `sensors[]`            |
| One object's status fields / actions | `/api/agent/members?name=<object>` |
| Per-sensor image (Lidar2D) | `/api/agent/sensor.png?name=<sensor>`        |
| Workspace JPEG (live scene)| `/api/lite/workspace.jpg?aspect=1.5` (cart-centred) or `?cx=&cy=&scale=&aspect=&q=95` |
| LidarMap PNG               | `/getMapPng?width=600&height=600` (scale=0 auto-fits) |
| Map bounds                 | `/getMapParameters`                          |
| Full config dump           | `/getConf`                                   |
| Rich textual stat          | `/getStat` (`?dbg=1` adds debug members + perf counters) |
| Compile stamp              | `/getVersion`                                |
| GTex track telemetry       | `/api/agent/gtex/state?name=ground`          |
| GTex keyframe bytes        | `/api/agent/gtex/kf.raw?name=ground&id=<id>` |

## 3. Reading logs

Use the rolling diagnosis buffer. The first time, just call
`GET /api/agent/log?n=200` to grab the last 200 entries. The response includes a
`nextSinceId`; pass it back as `sinceId=` on follow-up calls to tail only new entries:

```
GET /api/agent/log?sinceId=14823
```

Filter by tag if you know it: `&tag=some-tag`.

## 4. Controlling the cart

| Goal                          | Call                                                |
|-------------------------------|------------------------------------------------------|
| Pause SLAM                    | `/pause`                                             |
| Resume SLAM                   | `/resume`                                            |
| Global relocalize             | `/relocalize`                                        |
| Snap pose                     | `/setLocation?x=&y=&th=` (mm/deg; `preferredKfId=1,2` optional) |
| Load a map                    | `/loadMap?name=<locator>&fn=<file>`                   |
| Save a map                    | `/saveMap?name=<locator>&fn=<file>&saveconf=true`     |
| Switch SLAM mode              | `/switchSLAMMode?name=&update=&dynamicMap=`           |
| Toggle a map for positioning  | `/switchPosMatch?name=&disabled=`                     |
| Save a forensics snapshot     | `/dumpWorkspace?reason=`                              |
| Restart the process           | `/restart?reason=`                                    |

`update=true` = mapping mode (mode 0); default = production (mode 1); `dynamicMap=true` = production with dynamic update (mode 3).
Unknown `name=` on loadMap/saveMap answers `{ ""error"": ... }`.

## 5. Reflective access (the universal escape hatch)

`/call` and `/set` cover anything not exposed via a dedicated endpoint. `/api/agent/api_list`
(or `/api/agent/members?name=`) tells you exactly which methods `/call` can reach on each object.

```
GET /call?cmd=mainmap.SwitchMode(1)
GET /call?cmd=DetourLib.Relocalize()
GET /set?path=guru.dumpLocation&val=true&nosave=1
```

Rules:
- `Subject` is matched (in order) against layout components, odometries, positioning by `name`,
  then by class name on the executing assembly.
- For `/call`, instance methods run on the *instance*; static methods are found via the type.
  Always write the parentheses (`Method()`), arguments are split on `,` and converted from string.
- For `/set`, `nosave=1` keeps changes in memory only — useful when iterating.

GroundTex odometry observes its `camName` setting continuously. Change it through `/set`
or call `<odometry>.SwitchCamera(<camera>)`; the current camera remains live until the new
down-camera has produced a fresh frame, then the same RegCore instance is reinitialized with
the new camera calibration and tracking continues without restarting Detour.

## 6. Smoke-test recipe (ceiling SLAM, static odometry)

The minimum useful loop for a stationary ceiling-camera setup:

1. `GET /api/agent/status` — confirm the ceiling camera shows ticks and the ceiling locator exists.
2. `GET /call?cmd=<ceil-map>.SwitchMode(0)` to enter mapping.
3. Wait a few ticks (poll `status.lastDiagnosis` / `log`); expect a keyframe to be committed.
4. `GET /call?cmd=<ceil-map>.SwitchMode(1)` to enter production.
5. Confirm `locators[*].info.kfs >= 1` and that `pos.l_step` stays low while stationary — that's
   ""always reg to map"" working.
6. `GET /api/lite/workspace.jpg?aspect=1.5&q=95` for a visual sanity check.

## 7. Error model

Every JSON response uses either `{ ""success"": true, ... }` /
`{ ""performed"": true, ... }` for success, or `{ ""error"": ""<message>"" }` on failure.
PNG endpoints return `text/plain` with the failure message rather than a broken image.

## 8. Things this API will NOT do for you

- It will not invent new map files. `loadMap` only works with files already on the target's filesystem; upload via the embedded `/uploadRes?fn=...` (POST raw bytes) first if needed.
- It will not drive a cart that has no odometry or sensors configured. Inspect `sensors[]` and `odometries[]` in `/api/agent/status` first.
- It will not authenticate; this API is open on the configured Detour port. Run behind a tunnel or local network only.
";
        }

        // --- actual API list -------------------------------------------------------------------

        static string ApiListHtml()
        {
            // Local HTML encoder that turns null into an empty string, so optional fields such as
            // desc can be passed directly.
            string H(string s) => WebUtility.HtmlEncode(s ?? "");
            object api = BuildApiList();
            // Reads the anonymous object from BuildApiList by property name. Renaming routes,
            // objects, classes or counts there breaks this page with a null reference.
            RouteInfo[] routes = (RouteInfo[])api.GetType().GetProperty("routes").GetValue(api);
            var objects = (IEnumerable)api.GetType().GetProperty("objects").GetValue(api);
            var classes = (IEnumerable)api.GetType().GetProperty("classes").GetValue(api);
            var counts = api.GetType().GetProperty("counts").GetValue(api);

            var sb = new StringBuilder();
            // Reads one count by name from the anonymous counts object, so the key strings must
            // match the property names in BuildApiList.
            string Cnt(string key) => counts.GetType().GetProperty(key).GetValue(counts).ToString();

            // Renders one method table. A method becomes a clickable /call link only when it takes
            // no arguments and is not shadowed, because only then does a plain GET with "()" reach
            // it.
            void MethodTable(string subject, CallableInfo[] methods)
            {
                sb.Append("<table><tr><th style='width:34%'>Method (click = /call)</th><th>Args</th><th>Returns</th><th>Doc</th><th>Declared</th></tr>");
                foreach (var ca in methods)
                {
                    string args = string.Join(", ", ca.args.Select(arg => arg.type + " " + arg.name + (arg.optional ? " = " + arg.@default : "")));
                    var tags = (ca.member ? "<span class='tag mem'>member</span>" : "") + (ca.isStatic ? "<span class='tag st'>static</span>" : "") + (ca.shadowed ? "<span class='tag sh'>shadowed</span>" : "");
                    string meth = ca.args.Length == 0 && !ca.shadowed
                        ? $"<a href='/call?cmd={H(subject)}.{H(ca.method)}()' target='_blank'><code>{H(ca.method)}()</code></a>"
                        : $"<code>{H(ca.method)}({H(args)})</code>";
                    // data-k collects every searchable text of a row. The page script lower-cases
                    // it and matches the filter box text as a substring.
                    string filterKey = subject + " " + ca.method + " " + ca.name + " " + ca.desc + " " + args + " " + ca.returns;
                    sb.Append($"<tr data-k='{H(filterKey)}'><td>{tags}{meth}</td><td class='q'>{H(args)}</td><td class='q'>{H(ca.returns)}</td>");
                    sb.Append($"<td>{H(ca.name != ca.method ? ca.name : "")}{(ca.desc != null ? " - " + H(ca.desc) : "")}</td><td class='q'>{H(ca.declaring)}</td></tr>");
                }
                sb.Append("</table>");
            }

            sb.Append(@"<!doctype html><html><head><meta charset='utf-8'><title>Detour API list</title>
<style>
body { font-family: -apple-system,Segoe UI,sans-serif; max-width: 1280px; margin: 18px auto; padding: 0 16px; color:#222; font-size: 13px; }
h1 { font-size: 20px; margin: 0 0 4px; } h2 { font-size: 15px; margin: 26px 0 6px; color:#37474f; border-bottom: 1px solid #cfd8dc; padding-bottom: 3px; }
h3 { font-size: 13px; margin: 16px 0 4px; font-family: Consolas, monospace; } h3 small { color:#78909c; font-weight: 400; font-family: -apple-system,Segoe UI,sans-serif; }
table { border-collapse: collapse; width: 100%; } td, th { border-bottom: 1px solid #eee; padding: 4px 6px; vertical-align: top; text-align: left; }
th { background:#f5f7f8; font-weight: 600; font-size: 12px; } tr.grp td { background:#eceff1; font-weight:600; color:#455a64; }
code { font-family: Consolas, monospace; font-size: 12px; background:#f3f3f3; padding: 0 3px; border-radius: 2px; }
a { color:#1565c0; text-decoration:none } a:hover { text-decoration: underline }
.m { display:inline-block; min-width: 42px; font-size: 11px; font-weight: 600; color:#fff; background:#607d8b; border-radius: 3px; text-align:center; padding: 1px 4px; }
.m.POST { background:#ef6c00 } .m.STATIC { background:#8d6e63 }
.tag { display:inline-block; font-size: 11px; padding: 1px 6px; border-radius: 3px; margin-right: 4px; }
.obs { background:#ffcdd2; color:#b71c1c; } .mem { background:#c8e6c9; color:#1b5e20; } .sh { background:#e0e0e0; color:#616161; } .st { background:#bbdefb; color:#0d47a1; }
.q { color:#555; font-family: Consolas, monospace; font-size: 11px; } .cons { color:#607d8b; font-size: 12px; } .src { color:#607d8b; font-size: 11px; font-family: Consolas, monospace; white-space: nowrap; }
.nm { font-weight: 600; white-space: nowrap; }
.note { background:#fffae6; padding: 8px 12px; border-radius: 4px; margin: 10px 0; }
#f { width: 100%; font-size: 14px; padding: 6px 8px; border: 1px solid #b0bec5; border-radius: 3px; margin: 8px 0; }
tr.hide, h3.hide, table.hide { display:none }
</style></head><body>");
            sb.Append("<h1>Detour API list</h1>");
            sb.Append($"<div>version <code>{H(G.CompileInfo)}</code> · routes <b>{Cnt("routes")}</b> (documented {Cnt("documented")}, undocumented {Cnt("undocumented")}, from plugins {Cnt("plugin")}) · objects <b>{Cnt("objects")}</b> with <b>{Cnt("objectMethods")}</b> /call-reachable methods · ");
            sb.Append("<a href='/api/agent/api_list'>JSON</a> · <a href='/api/agent/skills'>skills</a> · <a href='/simple.html'>console</a></div>");
            sb.Append("<input id='f' placeholder='filter: path, method name, object, type, description ...' autofocus>");
            sb.Append("<div class='note'>Routes are reflected live out of PicoHttpServer's handler tables at the moment you load this page, so this is what the running process really serves - including routes a plugin registered after compile. ");
            sb.Append("<b>Name</b> and <b>Purpose</b> are the <code>[I18N.Document]</code> attribute on each handler (the same attribute family as [StatusMember]/[MethodMember], translated by the weaver), read off the registered delegate at runtime; there is no route table in the core. <b>Source</b> = the assembly that registered the route. ");
            sb.Append("<span class='tag obs'>undocumented</span> = the handler has no attribute yet. ");
            sb.Append("Methods are what <code>/call?cmd=&lt;subject&gt;.&lt;Method&gt;(a,b)</code> can reach: public, non-generic, every argument convertible from string. ");
            sb.Append("<span class='tag mem'>member</span> = [MethodMember] (a WinUI action button). <span class='tag sh'>shadowed</span> = an overload with the same name is found first, this one is unreachable by /call.</div>");

            sb.Append("<h2>HTTP routes</h2><table id='routes'><tr><th>Method</th><th>Path</th><th>Query / body</th><th>Name</th><th>Purpose</th><th>Source</th></tr>");
            string lastGroup = null;
            foreach (var r in routes)
            {
                // Plugin routes are grouped per source assembly. This relies on BuildApiList
                // ordering by group and then source, so each assembly's routes form one contiguous
                // block under one heading.
                string g = r.group == "plugin" ? "plugin · " + r.source : r.group;
                if (g != lastGroup)
                {
                    lastGroup = g;
                    string glabel = r.group switch
                    {
                        "legacy" => "legacy / (WebAPI, AuxilaryWebAPI, LiteAPI)",
                        "lite" => "/api/lite",
                        "agent" => "/api/agent",
                        "plugin" => "plugin: " + r.source + " (registered after compile)",
                        "static" => "static files",
                        _ => r.group,
                    };
                    sb.Append($"<tr class='grp' data-k='{H(glabel)}'><td colspan='6'>{H(glabel)}</td></tr>");
                }
                string query = r.query == null ? "" : string.Join(" ", r.query.Select(p => p.name + ":" + p.type));
                if (r.body != null) query = query + (query.Length > 0 ? " " : "") + "body:" + r.body;
                string filterKey = r.method + " " + r.path + " " + query + " " + r.name + " " + r.desc + " " + r.source;
                sb.Append($"<tr data-k='{H(filterKey)}'><td><span class='m {r.method}'>{H(r.method)}</span></td>");
                // Only GET routes with an example get a link, since a browser link issues a GET.
                sb.Append(r.method == "GET" && r.example != null ? $"<td><a href='{H(r.example)}'><code>{H(r.path)}</code></a></td>" : "<td><code>" + H(r.path) + "</code></td>");
                // STATIC file routes are never tagged undocumented. Other routes show the tag when
                // their handler carried no Document name or description.
                string purpose = (r.method != "STATIC" && !r.documented) ? "<span class='tag obs'>undocumented</span>" : "<span class='nm'>" + H(r.name) + "</span>";
                sb.Append($"<td class='q'>{H(query)}</td><td>{purpose}</td><td>{H(r.desc)}</td><td class='src'>{H(r.source)}</td></tr>");
            }
            sb.Append("</table>");

            sb.Append("<h2>Objects callable via /call?cmd=&lt;name&gt;.&lt;Method&gt;(...)</h2>");
            foreach (var o in objects)
            {
                var t = o.GetType();
                string name = (string)t.GetProperty("name").GetValue(o);
                string kind = (string)t.GetProperty("kind").GetValue(o);
                string type = (string)t.GetProperty("type").GetValue(o);
                var methods = (CallableInfo[])t.GetProperty("methods").GetValue(o);
                sb.Append($"<h3 data-k='{H(name + " " + kind + " " + type)}'>{H(name)} <small>{H(kind)} · {H(type)} · {methods.Length} methods · <a href='/api/agent/members?name={H(name)}'>members</a></small></h3>");
                MethodTable(name, methods);
            }
            sb.Append("<h2>Static classes callable via /call?cmd=&lt;Class&gt;.&lt;Method&gt;(...)</h2>");
            foreach (var o in classes)
            {
                var t = o.GetType();
                string name = (string)t.GetProperty("name").GetValue(o);
                var methods = (CallableInfo[])t.GetProperty("methods").GetValue(o);
                sb.Append($"<h3 data-k='{H(name)}'>{H(name)} <small>static · {methods.Length} methods</small></h3>");
                MethodTable(name, methods);
            }

            // Filter script: rows whose data-k lacks the query are hidden. An object heading that
            // matches reveals all of its rows, a heading and its table are hidden when neither
            // matches, and a group row is hidden when no visible row follows it before the next
            // group.
            sb.Append(@"<script>
var f = document.getElementById('f');
f.addEventListener('input', function () {
  var q = f.value.trim().toLowerCase();
  var rows = document.querySelectorAll('tr[data-k]');
  for (var i = 0; i < rows.length; i++) {
    var r = rows[i];
    if (r.className.indexOf('grp') >= 0) continue;
    r.classList.toggle('hide', q.length > 0 && r.getAttribute('data-k').toLowerCase().indexOf(q) < 0);
  }
  var heads = document.querySelectorAll('h3[data-k]');
  for (var j = 0; j < heads.length; j++) {
    var h = heads[j], t = h.nextElementSibling;
    var headHit = q.length === 0 || h.getAttribute('data-k').toLowerCase().indexOf(q) >= 0;
    var trs = t.querySelectorAll('tr[data-k]');
    if (headHit) for (var k = 0; k < trs.length; k++) trs[k].classList.remove('hide');
    var any = headHit || t.querySelector('tr[data-k]:not(.hide)') !== null;
    h.classList.toggle('hide', !any); t.classList.toggle('hide', !any);
  }
  var grps = document.querySelectorAll('tr.grp');
  for (var g = 0; g < grps.length; g++) {
    var n = grps[g].nextElementSibling, vis = false;
    while (n && n.className.indexOf('grp') < 0) { if (!n.classList.contains('hide')) { vis = true; break; } n = n.nextElementSibling; }
    grps[g].classList.toggle('hide', !vis);
  }
});
</script></body></html>");
            return sb.ToString();
        }

        // the same inventory as JSON: every served route (path, method, origin, query schema, [I18N.Document]
        // name/desc, ready-example, registering assembly), every method /call can actually reach on every
        // object/static class, and counts an agent can eyeball.
        static object BuildApiList()
        {
            // The inventory always comes from the live handler tables, so routes registered after
            // Init are included.
            var routes = LiveRoutes();
            foreach (var r in routes) // origin tag; "plugin" = registered by an assembly outside the core
            {
                // Groups: routes from non-core assemblies are "plugin", otherwise the path prefix
                // picks agent, lite or legacy. A null source counts as core. STATIC routes arrive
                // with group "static" already set and keep it.
                r.group ??= !IsCoreAssembly(r.source) ? "plugin" : r.path.StartsWith("/api/agent") ? "agent" : r.path.StartsWith("/api/lite") ? "lite" : "legacy";
                // default example: the path with every query parameter left empty
                if (r.example == null && r.method != "STATIC")
                    r.example = r.path + (r.query != null && r.query.Length > 0 ? "?" + string.Join("&", r.query.Select(q => q.name + "=")) : "");
            }
            // Sorted by group rank, then source assembly, then path, both ignoring case.
            var ordered = routes.OrderBy(r => groupRank(r.group)).ThenBy(r => r.source ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(r => r.path, StringComparer.OrdinalIgnoreCase).ToArray();

            var objects = new List<object>();
            // Components are listed with the methods of the component type itself, matching
            // FindSubject, which returns the component rather than an instance.
            foreach (var c in Configuration.conf.layout.components) objects.Add(new { name = c.name, kind = "component", type = c.GetType().Name, callPrefix = c.name, methods = Callables(c.GetType()) });
            // Odometries and positioning list methods of their runtime instance type. A null
            // instance gives an empty method list, and the settings type is reported instead.
            foreach (var o in Configuration.conf.odometries) { var inst = o.GetInstance(); objects.Add(new { name = o.name, kind = "odometry", type = inst?.GetType().Name ?? o.GetType().Name, callPrefix = o.name, methods = inst == null ? Array.Empty<CallableInfo>() : Callables(inst.GetType()) }); }
            foreach (var p in Configuration.conf.positioning) { var inst = p.GetInstance(); objects.Add(new { name = p.name, kind = "positioning", type = inst?.GetType().Name ?? p.GetType().Name, callPrefix = p.name, methods = inst == null ? Array.Empty<CallableInfo>() : Callables(inst.GetType()) }); }

            // Static subjects show only their static callables, because /call has no instance for
            // a class-only subject.
            var classes = staticSubjects.Select(t => new { name = t.Name, type = t.Name, methods = Callables(t).Where(m => m.isStatic).ToArray() }).ToArray();

            return new
            {
                version = G.CompileInfo,
                generated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                callUsage = "/call?cmd=<subject>.<Method>(arg1,arg2) - parentheses required even for no args; args split on ',' and converted by TypeDescriptor; subject = object name below or a class name",
                routeSource = "routes are reflected live from PicoHttpServer's handler tables at call time; name/desc are the [I18N.Document] attribute on each handler (read off the registered delegate, locale-translated), source is the assembly that registered the route - so routes added by plugins after compile are listed and documented without any table in the core",
                counts = new
                {
                    routes = ordered.Count(r => r.method != "STATIC"),
                    documented = ordered.Count(r => r.method != "STATIC" && r.documented),
                    undocumented = ordered.Count(r => r.method != "STATIC" && !r.documented),
                    plugin = ordered.Count(r => r.group == "plugin"),
                    objects = objects.Count,
                    objectMethods = objects.Sum(o => ((CallableInfo[])o.GetType().GetProperty("methods").GetValue(o)).Length),
                },
                routes = ordered,
                objects,
                classes,
            };
        }

        /// <summary>
        /// Sort rank of each group: legacy, lite, agent, plugin, static, then any other value.
        /// </summary>
        static int groupRank(string g) => g switch { "legacy" => 0, "lite" => 1, "agent" => 2, "plugin" => 3, "static" => 4, _ => 5 };

        /// <summary>
        /// Detects C# anonymous types by their compiler-generated naming and attribute. This is how
        /// the query template struct is found among the wrapper's generic arguments.
        /// </summary>
        static bool IsAnonymousType(Type t)
            => t.IsGenericType && t.Name.Contains("AnonymousType") && t.IsDefined(typeof(CompilerGeneratedAttribute), false);

        // Reads one registered handler: query parameters come from the anonymous query type among the
        // handler wrapper's generic arguments, the POST body kind from the type argument after it, and
        // name/desc/source from the wrapped delegate's method and its [I18N.Document] attribute.
        static void DescribeHandler(Delegate d, RouteInfo r)
        {
            try
            {
                // The registered delegate's Target is the server's handler wrapper. Its generic
                // arguments carry the query template type, and its func field holds the lambda
                // that carries the attribute.
                object target = d?.Target;
                if (target == null) return;
                var ct = target.GetType();
                var gtArgs = ct.IsGenericType ? ct.GetGenericArguments() : Type.EmptyTypes;
                // The index is -1 for handlers without a query template. The POST body lookup
                // below then starts at the first generic argument.
                int anon = Array.FindIndex(gtArgs, IsAnonymousType); // the handler's argument struct (absent for parameterless handlers)
                if (anon >= 0) r.query = gtArgs[anon].GetConstructors()[0].GetParameters().Select(p => new RouteQuery { name = p.Name, type = TypeName(p.ParameterType) }).ToArray();
                if (r.method == "POST") // func's type arg after the query struct: string = text body, byte[] = raw, else the body type's name
                {
                    // For POST the type after the query struct is the body: string is reported as
                    // text, byte[] as bytes, and anything else by its short type name.
                    var body = gtArgs.Length > anon + 1 ? gtArgs[anon + 1] : null;
                    r.body = body == typeof(string) ? "text" : body == typeof(byte[]) ? "bytes" : body == null ? null : TypeName(body);
                }

                // The wrapped lambda's MethodInfo is where [I18N.Document] lives. Its declaring
                // type's assembly identifies who registered the route.
                var funcField = ct.GetField("func", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var inner = funcField?.GetValue(target) as Delegate;
                var mi = inner?.Method;
                if (mi != null)
                {
                    r.source = mi.DeclaringType?.Assembly.GetName().Name;
                    var doc = DocOf(mi);
                    r.name = doc.Name;
                    r.desc = doc.Desc;
                    r.documented = doc.Name != null || doc.Desc != null;
                    // When the attribute's Content is set, it replaces the generated example
                    // verbatim, as with the /call and /set examples above.
                    var ready = mi.GetCustomAttribute<I18N.DocumentAttribute>(true)?.Content; // attribute Content, when set, is used verbatim as the ready example
                    if (!string.IsNullOrEmpty(ready)) r.example = ready;
                }
            }
            catch { }
        }

        /// <summary>
        /// Collects GET and POST routes from PicoHttpServer's private static dictionaries by
        /// reflection, then adds static file and resource mounts. A missing field just contributes
        /// nothing.
        /// </summary>
        static List<RouteInfo> LiveRoutes()
        {
            var list = new List<RouteInfo>();
            var t = typeof(FundamentalLib.PicoHttpServer);
            foreach (var (field, method) in new[] { ("gets", "GET"), ("posts", "POST") })
            {
                if (t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) is not IDictionary dict) continue;
                foreach (DictionaryEntry kv in dict)
                {
                    var r = new RouteInfo { method = method, path = (string)kv.Key };
                    DescribeHandler(kv.Value as Delegate, r);
                    list.Add(r);
                }
            }
            // File mounts map a URL prefix to a folder name. They are listed as STATIC with no
            // handler or documentation.
            if (t.GetField("servingFiles", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) is IDictionary files)
                foreach (DictionaryEntry kv in files)
                    list.Add(new RouteInfo { method = "STATIC", path = (string)kv.Key, group = "static", desc = $"files under ./{kv.Value}/ (on-disk override, checked first)" });
            if (t.GetField("servingResources", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) is IDictionary resources)
                foreach (DictionaryEntry kv in resources)
                {
                    // Resource mounts hold a tuple whose Item1 is the owning assembly, which
                    // becomes the route's source.
                    var asm = kv.Value?.GetType().GetField("Item1")?.GetValue(kv.Value) as Assembly; // Item1 of the value tuple is the owning assembly
                    list.Add(new RouteInfo { method = "STATIC", path = (string)kv.Key, group = "static", source = asm?.GetName().Name, desc = $"embedded resources {kv.Value} (simple.html lives here)" });
                }
            return list;
        }

        /// <summary>
        /// Core assemblies, plus a null source, are not tagged as plugins.
        /// </summary>
        static bool IsCoreAssembly(string source) => source == null || source == "DetourCore" || source == "DetourLite" || source == "DetourDance";

        /// <summary>
        /// All JSON answers are indented Newtonsoft output of the given object, including anonymous
        /// types.
        /// </summary>
        static string Json(object obj) => JsonConvert.SerializeObject(obj, Formatting.Indented);

        /// <summary>
        /// Identity wrapper so markdown routes read like the Json and Html helpers.
        /// </summary>
        static string Text(string s) => s;

        // loaders disagree on arity (load(name) or load(name, clearFrames)); try both
        static bool TryLoadLocatorMap(Locator locator, string filename, out bool success)
        {
            // Tries load(string) first, then load(string,bool) with false. It returns false only
            // when neither overload exists. success takes a bool return value and is true for any
            // other return type.
            success = false;
            var type = locator.GetType();
            var load = type.GetMethod("load", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            object result;
            if (load != null)
                result = load.Invoke(locator, new object[] { filename });
            else
            {
                load = type.GetMethod("load", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool) }, null);
                if (load == null) return false;
                result = load.Invoke(locator, new object[] { filename, false });
            }
            success = result is bool ok ? ok : true;
            return true;
        }

        /// <summary>
        /// Tries save(string) first, then save(string,bool) with true. It returns false only when
        /// neither public instance overload exists.
        /// </summary>
        static bool TrySaveLocatorMap(Locator locator, string filename)
        {
            var type = locator.GetType();
            var save = type.GetMethod("save", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (save != null)
            {
                save.Invoke(locator, new object[] { filename });
                return true;
            }
            save = type.GetMethod("save", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool) }, null);
            if (save == null) return false;
            save.Invoke(locator, new object[] { filename, true });
            return true;
        }

        /// <summary>
        /// Invokes a public SwitchMode(int) when the locator's type has one, and returns false
        /// otherwise.
        /// </summary>
        static bool TrySwitchLocatorMode(Locator locator, int mode)
        {
            var switchMode = locator.GetType().GetMethod("SwitchMode", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
            if (switchMode == null) return false;
            switchMode.Invoke(locator, new object[] { mode });
            return true;
        }

        /// <summary>
        /// Encodes the page as UTF-8 with a matching charset in the content type.
        /// </summary>
        static BytesWithContentType Html(string html)
        {
            return new BytesWithContentType { bytes = Encoding.UTF8.GetBytes(html), contentType = "text/html; charset=utf-8" };
        }
    }
}
