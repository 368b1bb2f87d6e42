/*
 * Reads pose frames from an external source and turns them into location commits for the tight
 * coupler. capture starts a background thread that takes a first frame through getFrame, builds a
 * type string from its flags and then picks a handler. Integrated 2D frames with translation and
 * rotation are tracked as relative motion against odometry keyframe pivots. Non-integrated 2D
 * frames with translation are committed as absolute positions, optionally passed through a
 * remapper. loop calls getFrame forever, refreshes the status and runs the handler only while use
 * is set.
 */
using CycleGUI;
using DetourCore.Algorithms;
using static DetourCore.Algorithms.TightCoupler;
using DetourCore.CartDefinition;
using DetourCore.LocatorTypes;
using DetourCore.Misc;
using DetourCore.Types;
using FundamentalLib;
using ILGPU.Algorithms;
using static DetourCore.CartDefinition.LayoutDefinition;
using CalvanexProtect;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.SymbolStore;
using System.Drawing.Drawing2D;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;

namespace DetourCore.CartDefinition {
  [LayoutDefinition.ComponentType(Name = "外部定位源")]
  [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "External Position Source", locale = "en")]
  public class ExternPosition : LayoutDefinition.Component {
    /// <summary>
    /// Status fields for the component; loop writes time and counter after each frame, and the
    /// tracking handler reads them to judge gaps between frames.
    /// </summary>
    public class ExternStat : ComponentStat {
      [StatusMember(Name = "输入时间")]
      [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Input Time", locale = "en")]
      public long time;

      [StatusMember(Name = "计数器")]
      [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Counter", locale = "en")]
      public long counter;

      [StatusMember(Name = "状态")]
      [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Status", locale = "en")]
      [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "状態", locale = "ja")]
      public string status = "未初始化";

      [StatusMember(Name = "启用状态")]
      [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Enable State", locale = "en")]
      public bool use = true;

      [StatusMember(Name = "输入状态")]
      [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Feed State", locale = "en")]
      public string feedstate = "等待中";

      [StatusMember(Name = "输入性质")]
      [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Input Property", locale = "en")]
      public string type = "/";

      [StatusMember(Name = "位姿")]
      [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Position", locale = "en")]
      public string pos = "/";
    }

    /// <summary>
    /// "中继" makes getFrame read a shared DObject; any other value makes it wait on this component's
    /// entry in map, which capture creates only for "web".
    /// </summary>
    [FieldMember(Description = "输入方式")]
    [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Description = "Input Type", locale = "en")]
    public string inputType = "中继";

    /// <summary>
    /// Name of the positioning setting looked up each frame when the first frame asked for
    /// remapping.
    /// </summary>
    [FieldMember(Description = "映射地图")]
    [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Description = "Remap Map", locale = "en")]
    public string remap = "gnss_map";

    /// <summary>
    /// Multiplies x and y of every frame in both handlers before they are used; th is left
    /// unscaled.
    /// </summary>
    [FieldMember(Description = "缩放")]
    [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Description = "Scale", locale = "en")]
    [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Description = "縮尺", locale = "ja")]
    public float scale = 1;

    /// <summary>
    /// notifier is the lock and wait object; payload is read by getFrame once a wait ends.
    /// </summary>
    internal class ExternPositionNotifier {
      public object notifier;
      public ExternalFeed payload;
    }

    /// <summary>
    /// Static, so entries are shared by all instances and keyed by component name.
    /// </summary>
    internal static Dictionary<string, ExternPositionNotifier> map = new();

    /// <summary>
    /// Reads the fields in a fixed order, so the writer must use the same order; the name is a
    /// length-prefixed BinaryReader string, and a buffer that is too short throws
    /// EndOfStreamException.
    /// </summary>
    public static ExternalFeed ExternalFeedDeserializer(byte[] data) {
      ExternalFeed ret = new();
      using (MemoryStream ms = new(data)) {
        using (BinaryReader br = new(ms)) {
          ret.name = br.ReadString();
          ret.counter = br.ReadInt64();
          ret.hasTranslation = br.ReadBoolean();
          ret.hasRotation = br.ReadBoolean();
          ret.is3D = br.ReadBoolean();
          ret.is2D = br.ReadBoolean();
          ret.integrated = br.ReadBoolean();
          ret.toRemap = br.ReadBoolean();
          ret.startingTick = br.ReadInt64();
          ret.x = br.ReadSingle();
          ret.y = br.ReadSingle();
          ret.z = br.ReadSingle();
          ret.th = br.ReadSingle();
          ret.pitch = br.ReadSingle();
          ret.roll = br.ReadSingle();
        }
      }
      return ret;

    }

    /// <summary>
    /// Keyframe type used for tracking pivots and absolute-position seeds, with its own prefix.
    /// </summary>
    public class OdometryKeyframe : DetourCore.Types.Keyframe {
      public override string prefix => "odo_";
    }

    public override LayoutDefinition.ComponentStat status { get; set; } = new ExternStat();


    /// <summary>
    /// Created lazily on the first "中继" read, with size 1024 and a reader over bytes 0 to 1024.
    /// </summary>
    FundamentalLib.DObject externalFeed;
    FundamentalLib.DObject.ReadDelegate reader;

    // tries to obtain a frame from cached object
    private ExternalFeed getFrame() {

      switch (inputType) {

        case "中继":

          if (externalFeed == null) {
            externalFeed = new(name, 1024);
            reader = externalFeed.Reader(0, 1024);
          }
          // Every call waits on the object before reading and deserializing the whole 1024-byte
          // window.
          externalFeed.Wait();
          return ExternalFeedDeserializer(reader());

        default:
          // lambda notifier receiver
          lock (map[name].notifier) {
            // Monitor.Wait gives up the lock and blocks until the notifier is pulsed; payload is
            // read after the lock is released.
            Monitor.Wait(map[name].notifier);
          }
          return map[name].payload;
      }
    }

    /// <summary>
    /// Never returns, so it takes over capture's thread; pos is set before the use check, so the
    /// display keeps updating while paused.
    /// </summary>
    private void loop(Action<ExternalFeed> action) {
      var stat = this.GetStatus<ExternStat>();
      while (true) {
        var ef = getFrame();
        stat.pos = $"{ef.x:0.00},{ef.y:0.00},{ef.th:0.00}";
        if (stat.use) {
          action(ef);
        }

        // Set after the action, so inside the action stat.time and stat.counter still hold the
        // previous frame's values, which the tracking handler compares against.
        stat.time = G.watch.TimeStampMillis;
        stat.counter = ef.counter;

      }
    }

    // if set, the robot would be forcefully located to given position
    Tuple<float, float, float> newLocation = null;
    /// <summary>
    /// Set to true when a pose from SetLocation is applied during a session restart; SetLocation
    /// resets it to false.
    /// </summary>
    internal bool manualSet = false;

    /// <summary>
    /// Overrides the location reported by this sensor if valid
    /// </summary>
    /// <param name="loc">location to set (x, y, th)</param>
    public void SetLocation(Tuple<float, float, float> loc) {
      // The pose stays stored until the tracking handler's restart branch consumes it; the
      // absolute-position branch never reads it.
      newLocation = loc;
      manualSet = false;
    }


    [MethodMember(Name = "停用")]
    [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Pause", locale = "en")]
    public void pause() {
      // pause and resume only toggle use; frames are still read and counted while the handler is
      // skipped.
      var stat = this.GetStatus<ExternStat>();
      stat.use = false;
    }

    [MethodMember(Name = "启用")]
    [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Resume", locale = "en")]
    public void resume() {
      var stat = this.GetStatus<ExternStat>();
      stat.use = true;
    }

    [MethodMember(Name = "调试测试")]
    [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Debug Test", locale = "en")]
    public void mimic_still() {
      // Every 30 ms, posts a 2D frame with translation and rotation flags and a rising counter;
      // its pose fields are left at their defaults, and the thread has no stop condition.
      var thread = new Thread(() => {
        int c = 0;
        while (true) {
          Thread.Sleep(30);
          TightCoupler.PostExternalFeed(new ExternalFeed {
            counter = c++,
            hasRotation = true,
            hasTranslation = true,
            is2D = true,
            name = name
          }, name);
        }
      });
      thread.Start();
    }

    [MethodMember(Name = "捕捉")]
    [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Capture", locale = "en")]
    [CalvanexWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "捕捉", locale = "ja")]
    public void capture() {
      var stat = this.GetStatus<ExternStat>();
      if (inputType == "web") {
        // The entry is created before the thread starts, so getFrame's default branch can find it
        // on its first call.
        map[name] = new ExternPositionNotifier { notifier = new() };
      }
      Thread thread = new(() => {

        stat.status = "初始化";
        // The first frame only classifies the source and is never committed; for example,
        // integrated 2D with both T and R gives "2DTR集成". The throws below end the thread while
        // status is still "初始化".
        var initobj = getFrame();

        string typestr = "";
        if (initobj.toRemap) typestr = "Remap";
        if (initobj.is2D) typestr += "2D"; else if (initobj.is3D) typestr += "3D"; else throw new Exception("Neither 2d nor 3d!");
        if (initobj.hasTranslation) typestr += "T";
        if (initobj.hasRotation) typestr += "R";
        if (!initobj.hasTranslation && !initobj.hasRotation) throw new Exception("The frame doesn't contain translation and rotation information, is this a debug frame?");
        if (initobj.integrated) typestr += "集成";

        stat.type = typestr;
        stat.time = G.watch.TimeStampMillis;
        stat.status = "已连接";

        if (initobj.integrated && initobj.hasTranslation && initobj.hasRotation && initobj.is2D) {
          stat.status = "追踪";
          x = y = th = 0;
          var tick = initobj.startingTick;
          OdometryKeyframe refPivot = null;
          // delta holds the motion since refPivot, prevPos holds the previous raw pose, and
          // deltaInc holds the step between the last two frames.
          Tuple<float, float, float> deltaInc = Tuple.Create(0f, 0f, 0f), prevPos = Tuple.Create(0f, 0f, 0f), delta = Tuple.Create(0f, 0f, 0f);

          // update point wise
          loop((ef) => {
            ef.x *= scale;
            ef.y *= scale;
            if (G.paused) return;

            if (newLocation != null) {
              // Clearing the pivot makes hasLast false, which sends this frame to the restart
              // branch, where the pending pose is applied.
              refPivot = null;
              Console.WriteLine($"{name}:Resetting position");
            }

            var now = G.watch.TimeStampMillis;
            // increment by current position difference, keeping the value per frame small
            var thisPos = Tuple.Create(ef.x, ef.y, ef.th);

            // On the first frame prevPos is zero, but refPivot is null then too, so this step is
            // dropped when the restart branch resets delta.
            deltaInc = LessMath.SolveTransform2D(prevPos, thisPos);

            prevPos = thisPos;
            // A session stays live only while startingTick is unchanged, less than 200 ms have
            // passed since the previous frame, and the counter rose by less than 5; for example,
            // counters 10 then 16 differ by 6 and force a restart.
            bool sessionLive = tick == ef.startingTick;
            tick = ef.startingTick;
            bool hasLast = refPivot != null;
            bool fresh = now - stat.time < 200;
            bool countLive = ef.counter - stat.counter < 5;

            // if no problem with dangling signals, continue TC
            if (sessionLive && hasLast && fresh && countLive) {
              // Chains the new step onto the accumulated delta, then applies delta to the pivot
              // pose to get the current absolute pose.
              delta = LessMath.Transform2D(delta, deltaInc);
              var affine = LessMath.Transform2D(refPivot.Get2dP, delta);
              var deltaNorm = new Vector2(delta.Item1, delta.Item2);
              // Example: delta (1200, 1000, 10) has a length of about 1562, which is over 1500, so
              // a new keyframe is committed even though the angle is under 45.
              if (deltaNorm.Length() > 1500 || Math.Abs(delta.Item3) > 45) {
                // too far or huge pan, commit a new Keyframe and encode current delta within the TCEdge
                var newPivot = new OdometryKeyframe {
                  x = affine.Item1,
                  y = affine.Item2,
                  th = affine.Item3
                };
                TightCoupler.InformKF(this, newPivot);
                var tcEdge = new TCEdge {
                  commiter = name,
                  frameSrc = refPivot,
                  frameDst = newPivot,
                  dx = delta.Item1,
                  dy = delta.Item2,
                  dth = delta.Item3,
                  strength = 1
                };
                // The edge carries the motion from the old pivot to the new one; delta is then
                // zeroed so later motion is measured from the new pivot.
                TightCoupler.Add(tcEdge, newPivot, false, false);
                delta = Tuple.Create(0f, 0f, 0f);
                refPivot = newPivot;
                stat.feedstate = "iTC";
              } else {
                stat.feedstate = "TC";
              }
              // Committed on every tracked frame with strength 1.5, whether or not a new keyframe
              // was made.
              TightCoupler.CommitLocation(this,
                new Location(new Frame()) {
                  x = affine.Item1,
                  y = affine.Item2,
                  th = affine.Item3,
                  st_time = now,
                  reference = refPivot,
                  strength = 1.5f
                });
            } else {
              // something changed, start a new session
              Diagnosis.Post($"* {name} dangling delta, session?{sessionLive} && cont?{hasLast} && fresh?{fresh} && counter?{countLive}", name + "_dangling");
              // A restart anchors at the latest cart location unless a SetLocation pose is
              // waiting, and that pose is consumed here.
              float tx = CartLocation.latest.x, ty = CartLocation.latest.y, tth = CartLocation.latest.th;

              if (newLocation != null) {
                tx = newLocation.Item1;
                ty = newLocation.Item2;
                tth = newLocation.Item3;
                manualSet = true;
                newLocation = null;
                Console.WriteLine($"{name} performed resetting");
              }
              // Unlike the commit branch above, this pivot is not passed to InformKF and gets no
              // edge.
              refPivot = new OdometryKeyframe { x = tx, y = ty, th = tth };
              // reset positioning, except that:
              // if newLocation is set, continue positioning using that location instead
              delta = Tuple.Create(0f, 0f, 0f);
              var affine = LessMath.Transform2D(refPivot.Get2dP, delta);
              TightCoupler.CommitLocation(this,
                new Location(new Frame()) {
                  x = affine.Item1,
                  y = affine.Item2,
                  th = affine.Item3,
                  st_time = now,
                  reference = refPivot
                });

              stat.feedstate = "dangle";

            }

          });
        } else if (initobj.integrated && initobj.hasRotation) {
          stat.status = "unimpl";
        } else if (!initobj.integrated && initobj.hasTranslation && initobj.is2D) {
          // Absolute mode: each frame is committed as a position in its own right, with no pivot
          // chain.
          loop((ef) => {
            ef.x *= scale; ef.y *= scale;

            // Reset on every frame so the suffixes added below reflect only the current frame's
            // flags.
            stat.status = "发送中";

            // Whether to remap is decided by the first frame's flag, and the remapper is looked up
            // again on every frame; a missing remapper or an invalid transform skips the frame and
            // only updates feedstate.
            if (initobj.toRemap) {
              var remapper = (Configuration.conf.positioning.FirstOrDefault(p => p.name == remap)
                as RemapperSettings)?.GetInstance() as Remapper;
              if (remapper == null) {
                stat.feedstate = "Remapper " + remap + " not found";
                return;
              }
              (var rx, var ry, var valid) = remapper.Transform(ef.x, ef.y);
              if (!valid) {
                stat.feedstate = "caliberating";
                return;
              }
              ef.x = rx;
              ef.y = ry;
            }

            if (ef.toRemap) stat.status += "RM";
            if (ef.hasTranslation) stat.status += "t";
            if (ef.hasRotation) stat.status += "r";
            // Seed keyframe carrying the frame's x and y, used as the reference of the committed
            // location.
            var kfseed = new OdometryKeyframe() {
              labeledTh = true,
              labeledXY = true,
              x = ef.x,
              y = ef.y,
              l_step = 0,
            };
            var now = G.watch.TimeStampMillis;
            // When the frame has no rotation, the heading is taken from the latest cart location.
            var (loc, why) = TightCoupler.CommitLocation(this,
              new Location(new Frame()) {
                x = ef.x,
                y = ef.y,
                th = ef.hasRotation ? ef.th : CartLocation.latest.th,
                st_time = now,
                reference = kfseed
              }
            );
            stat.feedstate = (loc == null ? why : "good") + $"@{(DateTime.Now - G.StartTime).TotalSeconds:0.0}s";
          });
        } else {
          // Flag combinations with no handler only set this status, and the thread then ends.
          stat.status = "unimpl";
        }

      });
      thread.Start();
    }
  }

}
