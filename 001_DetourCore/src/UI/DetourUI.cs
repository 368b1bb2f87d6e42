/*
 * Builds the DetourLite operator interface on CycleGUI: a local desktop terminal (falling back to
 * a tray icon), a web terminal served on the configured Detour port, and the panels, toolbars and
 * viewport operations used to edit maps and the vehicle layout. Start opens both terminals and
 * runs a daemon that refreshes keyframe handles; ShowDetour then registers a ranged selection op,
 * two toolbars and the main panel, whose toolbox buttons open further windows. Most editors go
 * through ShowPSA, which lists public fields as JSON, StatusMember fields and MethodMember methods
 * by reflection and writes edits back with JsonConvert.PopulateObject. The Vehicle Layout window
 * coordinates a viewport, a lazily created selection op, a single guizmo and a long-lived renderer
 * thread, and the contour redraw mode chains FollowMouse picks that write straight into the
 * chassis contour.
 */
using CycleGUI;
using CycleGUI.API;
using CycleGUI.PlatformSpecific.Windows;
using CycleGUI.Terminals;
using DetourCore.Algorithms;
using DetourCore.LocatorTypes;
using DetourCore.Types;
using FundamentalLib;
using LessokajiWeaverUtilities.Utilities;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DetourCore.UI
{
    public partial class DetourUI
    {
        /// <summary>
        /// Loaded or created by the static constructor from detourconsole.json; StartLocal reads
        /// HideConsoleOnStart and MinimizeToTray from it.
        /// </summary>
        internal static ConsoleConfig consoleconfig;
        /// <summary>
        /// Debounce pair: NotifyHandleAdded stamps the time and raises the flag, and the daemon
        /// loop clears the flag once 300 ms have passed since the latest stamp, then re-marks
        /// objects matching "H_.*" as selectable on every registered selection op.
        /// </summary>
        static bool handleTouched = false;
        static DateTime handleTouchDt;

        /// <summary>
        /// Initializes localization, brings up the local terminal and then the web terminal, and
        /// starts a background daemon that never exits; it wakes every 100 ms to refresh keyframe
        /// handles and to handle the handle-added debounce.
        /// </summary>
        public static void Start()
        {
            DetourLib.InitI18N();
            StartLocal();
            StartRemote();
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(100);
                    // Every keyframe map in LidarKeyframe.map gets UpdateHandle on every pass,
                    // whether or not anything changed.
                    foreach (var map in Types.LidarKeyframe.map)
                    {
                        map.Value.UpdateHandle();
                    }

                    if (handleTouched)
                    {
                        // Each new NotifyHandleAdded pushes the deadline forward, so a burst of
                        // notifications produces one reissue. Example: notifications at t=0 and
                        // t=200 ms; a pass at t=400 ms sees 200+300=500 > 400 and waits, and the
                        // first pass after 500 ms reissues once.
                        if (handleTouchDt.AddMilliseconds(300) < DateTime.Now)
                        {
                            handleTouched = false;
                            // selOps is also changed by ShowDetour and by terminal-quit callbacks
                            // on other threads, so iteration happens under the same lock they use.
                            lock (selOps)
                                foreach (var selOp in selOps)
                                {
                                    selOp.SetObjectSelectable("H_.*");
                                }
                        }
                    }
                }
            })
            { Name = "DetourUI-daemon" }.Start();
        }

        /// <summary>
        /// Called when a handle is added; the daemon then re-marks "H_.*" objects selectable about
        /// 300 ms after the last call.
        /// </summary>
        public static void NotifyHandleAdded()
        {
            handleTouchDt = DateTime.Now;
            handleTouched = true;
        }

        /// <summary>
        /// Both renderer threads are started at most once per process: the main one by the first
        /// ShowDetour, the layout one by the first opening of the Vehicle Layout viewport.
        /// </summary>
        static Thread? _mainRenderer = null;
        static Thread? _layoutRenderer = null;
        /// <summary>
        /// Number of open Vehicle Layout viewports: incremented when one is created and decremented
        /// when the window closes; the layout renderer skips drawing while it is zero.
        /// </summary>
        static int layoutViewer = 0;

        // Selection sync for the Vehicle Layout window: selecting a component operation in the 3D
        // viewport highlights the matching entry in the ListBox below it.
        static SelectObject? _layoutSelectOp = null;
        /// <summary>
        /// Makes the renderer send SetObjectSelectable("U!cl-.*") once per selection op; it is
        /// reset together with _layoutSelectOp when the window closes so the next op gets it again.
        /// </summary>
        static bool _layoutSelectablesIssued = false;
        /// <summary>
        /// Component highlighted in the list and targeted by Delete, Move and Rotate; set either by
        /// a viewport pick or by choosing a list entry, and cleared by an empty pick or deletion.
        /// </summary>
        static DetourCore.CartDefinition.LayoutDefinition.Component? _layoutSelectedComponent = null;
        /// <summary>
        /// At most one layout guizmo runs at a time; StartLayoutGuizmo refuses while this is set
        /// and its finished or terminated callback clears it.
        /// </summary>
        static GuizmoAction? _layoutGuizmo = null;
        /// <summary>
        /// Guards _layoutSelectOp, _layoutGuizmo and _layoutSelectablesIssued; Monitor locks are
        /// re-entrant, so StartLayoutGuizmo can call EnsureLayoutSelectionOp while already holding
        /// it.
        /// </summary>
        static readonly object _layoutSelSync = new object();
        /// <summary>
        /// Default terminal captured by ShowDetour; the toolbar guizmo is started without an
        /// explicit terminal and is given this one.
        /// </summary>
        public Terminal terminal;
        /// <summary>
        /// Created the first time the Vehicle Layout window draws and set back to null when it
        /// closes; the selection, guizmo and contour methods all return early while it is null.
        /// </summary>
        public CycleGUI.Viewport? _layoutViewport = null;
        // Projection chosen in the Vehicle Layout window, reapplied whenever its viewport is (re)opened.
        private bool _layoutOrthographic = false;

        // "Redraw Chassis contour" mode: the operator can add or revise contour points by clicking points in the viewport from the mouse.
        private readonly List<float> _contourRedrawPoints = new List<float>();
        /// <summary>
        /// Guards the point list and the writes into the chassis contour made from pick feedback
        /// callbacks.
        /// </summary>
        private readonly object _contourRedrawLock = new object();
        /// <summary>
        /// Read by pick callbacks and written by the UI; when false, feedback is ignored and no
        /// further pick is chained.
        /// </summary>
        volatile bool _contourRedrawActive = false;
        /// <summary>
        /// Pick operation currently running in redraw mode, kept so StopContourRedraw can end it.
        /// </summary>
        FollowMouse? _contourRedrawOp = null;

        /// <summary>
        /// Toolbar guizmo in the main view; non-null while it runs, and that state is passed to the
        /// toolbar button's last flag.
        /// </summary>
        private GuizmoAction? ga;
        /// <summary>
        /// Panels repainted from callbacks elsewhere (property edits, viewport picks, contour
        /// picks); null until the matching window has been opened.
        /// </summary>
        private Panel? vehicleLayout;
        private Panel? mappingPanel;

        // Matches a picked operation name produced by DrawLayout: "U!cl-{name}:{descriptor}"
        static string? TryParseLayoutComponentName(string objectName)
        {
            // Example: "U!cl-lidar0:_pc" passes the prefix check, the first colon sits at index
            // 11, and Substring(5, 6) yields "lidar0". Names without the prefix or without a colon
            // give null; a component name containing a colon would be cut at that colon.
            if (!objectName.StartsWith("U!cl-")) return null;
            int colon = objectName.IndexOf(':');
            if (colon < 0) return null;
            return objectName.Substring("U!cl-".Length, colon - "U!cl-".Length);
        }

        /// <summary>
        /// Selects the four sub-objects a component draws under its "U!cl-{name}:" prefix so the
        /// whole component highlights; _layoutSelectOp must already exist, so callers run
        /// EnsureLayoutSelectionOp first.
        /// </summary>
        void EnsureComponentSelection(DetourCore.CartDefinition.LayoutDefinition.Component comp)
        {
            string prefix = $"U!cl-{comp.name}:";
            _layoutSelectOp!.SetSelection(prefix + "_pc", prefix + "_lines", prefix + "_stext", prefix + "_regions");
        }

        /// <summary>
        /// Lazily creates one single-selection op on the layout viewport; the null check inside the
        /// lock keeps concurrent callers from creating two, and the op lives until the window
        /// closes and the field is reset.
        /// </summary>
        void EnsureLayoutSelectionOp()
        {
            if (_layoutViewport == null) return;
            lock (_layoutSelSync)
            {
                if (_layoutSelectOp != null) return;
                _layoutSelectOp = new SelectObject()
                {
                    terminal = _layoutViewport,
                    feedback = (tuples, _) =>
                    {
                        // An empty pick clears the highlighted component and repaints so the list
                        // drops its highlight.
                        if (tuples.Length == 0) { _layoutSelectedComponent = null; vehicleLayout?.Repaint(false); return; }
                        // Only the first picked tuple counts; its first item is the name of the
                        // picked object.
                        var parentName = tuples[0].Item1;
                        var compName = TryParseLayoutComponentName(parentName);
                        // Picks outside the component layers, and names that no longer match a
                        // configured component, leave the current selection as it is.
                        if (string.IsNullOrEmpty(compName)) return;
                        var comp = Configuration.conf.layout.FindByName(compName);
                        if (comp == null) return;
                        _layoutSelectedComponent = comp;
                        // Picking one part widens the selection to all four parts of that
                        // component.
                        EnsureComponentSelection(comp);
                        Console.WriteLine($"Select {comp.name} in Layout window");
                        // Re-show the inspector panel each time the selection gesture finishes/changes, so
                        // the panel also pops up on first pick or on the repeated same-component pick.
                        ShowComponent(comp);
                        vehicleLayout?.Repaint(false);
                    }
                };
                _layoutSelectOp.SetSelectionMode(SelectObject.SelectionMode.SINGLE);
                _layoutSelectOp.StartOnTerminal(_layoutViewport);
            }
        }

        /// <summary>
        /// Starts a move or rotate guizmo for one component unless one is already running. It first
        /// ensures the selection op exists and selects the component's objects by wildcard, then
        /// writes guizmo feedback straight into the component's x, y, z (and th when rotating)
        /// while dragging.
        /// </summary>
        void StartLayoutGuizmo(DetourCore.CartDefinition.LayoutDefinition.Component comp, GuizmoAction.GuizmoType type)
        {
            if (comp == null || _layoutViewport == null) return;
            lock (_layoutSelSync)
            {
                if (_layoutGuizmo != null) return;
                EnsureLayoutSelectionOp();
                if (_layoutSelectOp == null) return;
                _layoutSelectOp.SetSelection("U!cl-" + comp.name + "*");
                _layoutGuizmo = new GuizmoAction()
                {
                    terminal = _layoutViewport,
                    type = type,
                    realtimeResult = true,
                    feedback = (results, _) =>
                    {
                        // With realtimeResult the callback fires repeatedly during the drag; only
                        // the first result is applied, because one component is selected.
                        if (results == null || results.Length == 0) return;
                        foreach (var (name, pos, rot) in results)
                        {
                            // Operation pos/rot are in meters; layout fields are in mm (and theta in deg).
                            comp.x = pos.X * 1000f;
                            comp.y = pos.Y * 1000f;
                            comp.z = pos.Z * 1000f;
                            if (type == GuizmoAction.GuizmoType.ROTATION)
                            {
                                // yaw about the cart's local Z (represents heading `th` about +Z).
                                // Extract the yaw about Z from the quaternion.
                                var sinYaw = 2f * (rot.W * rot.Z + rot.Y * rot.X);
                                var cosYaw = 1f - 2f * (rot.Z * rot.Z + rot.X * rot.X);
                                comp.th = (float)(Math.Atan2(sinYaw, cosYaw) / Math.PI * 180.0);
                            }
                            break;
                        }
                    }
                };
                // On completion the guizmo slot is freed under the lock so Move and Rotate become
                // usable again, and the inspector is reopened to show the new values.
                _layoutGuizmo.finished = () =>
                {
                    lock (_layoutSelSync) { _layoutGuizmo = null; }
                    ShowComponent(comp);
                    vehicleLayout?.Repaint(false);
                };
                // On termination the slot is freed too, but the inspector is not reopened; values
                // already written during the drag remain on the component.
                _layoutGuizmo.terminated = () =>
                {
                    lock (_layoutSelSync) { _layoutGuizmo = null; }
                    vehicleLayout?.Repaint(false);
                };
                _layoutGuizmo.StartOnTerminal(_layoutViewport);
            }
        }

        /// <summary>
        /// Win32 calls used to show or hide the console window; 0 and 5 are the ShowWindow commands
        /// for hide and show.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        /// <summary>
        /// Tray icon created by StartMinimal's thread when the local terminal cannot be used.
        /// </summary>
        private static WindowsTray wtray;

        /// <summary>
        /// Makes StartRemote run its setup only once even if called again.
        /// </summary>
        static bool remoteStarted = false;
        /// <summary>
        /// Icon bytes reused by the tray icon, the local terminal and the web terminal.
        /// </summary>
        internal static byte[] icoBytes;

        /// <summary>
        /// Runs before any member of DetourUI is used, so the icon and console config are ready
        /// before Start touches them.
        /// </summary>
        static DetourUI()
        {
            // Takes the first embedded resource whose name contains ".ico"; if there is none,
            // First throws and the type initializer fails.
            using var stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(Assembly.GetExecutingAssembly().GetManifestResourceNames().First(p => p.Contains(".ico")));
            icoBytes = new BinaryReader(stm).ReadBytes((int)stm.Length);

            // The path is relative to the working directory; when the file is missing, defaults
            // are written so the file exists and can be edited for later runs.
            if (File.Exists("detourconsole.json"))
            {
                consoleconfig = JsonConvert.DeserializeObject<ConsoleConfig>(File.ReadAllText("detourconsole.json"));
            }
            else
            {
                consoleconfig = new ConsoleConfig();
                var jconf = JsonConvert.SerializeObject(consoleconfig, Formatting.Indented);
                File.WriteAllText("detourconsole.json", jconf);
            }
        }

        // If StartMinimal() skipped its tray icon because the classic WinForms UI was expected
        // to provide one, start it now.
        public static void RestoreTrayIfSuppressed()
        {
            // Only retries when an earlier StartMinimal was skipped; both flags are cleared first
            // so the retried call does not skip again.
            if (!traySkipped) return;
            traySkipped = false;
            SuppressTrayIcon = false;
            StartMinimal();
        }

        /// <summary>
        /// set by the classic WinForms UI once its own tray icon is running, to keep DetourUI
        /// from stacking a second one on top of it
        /// </summary>
        public static bool SuppressTrayIcon = false;
        /// <summary>
        /// Set by StartMinimal when it skips because SuppressTrayIcon is set, so
        /// RestoreTrayIfSuppressed knows there is something to restore.
        /// </summary>
        static bool traySkipped = false;

        /// <summary>
        /// Creates the tray icon on its own thread because MessageLoop blocks. If tray creation
        /// fails for any reason, the error is only logged and the browser UI stays the only
        /// interface.
        /// </summary>
        public static void StartMinimal()
        {
            if (SuppressTrayIcon)
            {
                traySkipped = true;
                Console.WriteLine("Tray icon suppressed: the classic WinForms UI already provides one");
                return;
            }
            new Thread(() =>
            {
                try
                {
                    wtray = new WindowsTray();
                    wtray.SetIcon(icoBytes, "Open DetourLite in browser");
                    wtray.OnDblClick += () =>
                    {
                        try
                        {
                            // Use the Process class to open the URL in the default web browser
                            ProcessStartInfo psi = new ProcessStartInfo
                            {
                                FileName = $"http://127.0.0.1:{Configuration.conf.guru.DetourPort}/",
                                UseShellExecute = true
                            };
                            // Opens the web UI on the same DetourPort that StartRemote passes to
                            // WebTerminal.Use, through the shell's default browser.
                            Process.Start(psi);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("An error occurred while trying to open the URL: " + ex.Message);
                        }
                    };
                    wtray.AddMenuItem("Exit", () =>
                    {
                        // Removes the tray icon, then kills the process at once, skipping normal
                        // shutdown.
                        wtray.Discard();
                        Process.GetCurrentProcess().Kill();
                    });
                    wtray.AddMenuItem("Show Console", () => ShowWindow(GetConsoleWindow(), SW_SHOW));
                    wtray.AddMenuItem("Hide Console", () => ShowWindow(GetConsoleWindow(), SW_HIDE));
                    wtray.MessageLoop();
                }
                catch
                {
                    Console.WriteLine("No minimal UI, just access UI from browser");
                }
            })
            { Name = "Minimal-UI" }.Start();
        }
        /// <summary>
        /// Sets console visibility from the config, adds the tray menu and starts the native local
        /// terminal. In headless mode it returns without opening Detour panels; any exception (for
        /// example a missing native renderer library) falls back to the tray-only StartMinimal.
        /// </summary>
        public static void StartLocal()
        {
            try
            {
                ShowWindow(GetConsoleWindow(), consoleconfig.HideConsoleOnStart ? SW_HIDE : SW_SHOW);
                LocalTerminal.SetIcon(icoBytes, "DetourLite");
                LocalTerminal.AddMenuItem("Exit", LocalTerminal.Terminate);
                LocalTerminal.AddMenuItem("Show Console", () => ShowWindow(GetConsoleWindow(), SW_SHOW));
                LocalTerminal.AddMenuItem("Hide Console", () => ShowWindow(GetConsoleWindow(), SW_HIDE));
                // Bitness comes from IntPtr.Size: 4 gives "x86", anything else "x64".
                LocalTerminal.SetTitle("DetourLite-" + (IntPtr.Size == 4 ? "x86" : "x64") + ", CI=" + G.CompileInfo);
                LocalTerminal.Start(consoleconfig.MinimizeToTray);
                if (LocalTerminal.Headless) return;
                new DetourUI().ShowDetour();
            }
            catch
            {
                Console.WriteLine("DetourUI not launching Local terminal (check libvrender.dll)");
                StartMinimal();
            }
        }

        /// <summary>
        /// Registers the welcome panel shown to each remote client; START opens the full UI for
        /// that client and closes the welcome panel. Each START builds a new DetourUI, so instance
        /// fields such as selection and _layoutViewport belong to that instance while static fields
        /// are shared.
        /// </summary>
        public static void StartRemote()
        {
            if (remoteStarted) return;
            remoteStarted = true;
            Terminal.RegisterRemotePanel((_) => pb =>
            {
                pb.Panel.ShowTitle("Detour WebUI");
                pb.Label("Welcome to Detour WebUI");
                if (pb.Button("START"))
                {
                    new DetourUI().ShowDetour();
                    pb.Panel.Exit();
                }
            });
            WebTerminal.Use(Configuration.conf.guru.DetourPort, icon: icoBytes);
            // Requests that the local server does not handle are proxied to DetourPort + 10000;
            // for example port 8080 maps to 18080.
            LeastServer.SetFallbackProxy(Configuration.conf.guru.DetourPort + 10000);
            // The /debug route is added only on machines where that directory exists.
            if (Directory.Exists("D:\\src\\CycleGUI\\Emscripten\\WebDebug"))
            {
                LeastServer.AddServingFiles("/debug", "D:\\src\\CycleGUI\\Emscripten\\WebDebug");
            }
            // /files serves the htdocs folder next to the executable, whereas the JSON configs are
            // read from the working directory.
            LeastServer.AddServingFiles("/files", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "htdocs"));
        }

        /// <summary>
        /// Draws a closed outline from a flat millimetre array [x0, y0, x1, y1, …] on the Z=0 plane
        /// in metres. Example: [0,0, 1000,0, 1000,500] gives segments (0,0)–(1,0), (1,0)–(1,0.5)
        /// and the closing edge (1,0.5)–(0,0). Two points draw one unclosed line; null or fewer
        /// than two points draw nothing; a trailing odd value is ignored.
        /// </summary>
        private static void DrawContourMM(Painter painter, float[]? contourMm, Color color, float width)
        {
            if (contourMm == null) return;
            int count = contourMm.Length / 2;
            if (count < 2) return;
            var first = new Vector3(contourMm[0] / 1000f, contourMm[1] / 1000f, 0f);
            var prev = first;
            for (int i = 1; i < count; i++)
            {
                var pt = new Vector3(contourMm[i * 2] / 1000f, contourMm[i * 2 + 1] / 1000f, 0f);
                painter.DrawLine(color, prev, pt, width);
                prev = pt;
            }
            if (count >= 3)
            {
                painter.DrawLine(color, prev, first, width);
            }
        }

        /// <summary>
        /// Sets up the main view for this instance: a ranged selection op registered for the handle
        /// daemon, prop display settings, both toolbars, the main panel and the shared main
        /// renderer thread. When the panel's terminal quits, the selection op is unregistered
        /// again.
        /// </summary>
        private void ShowDetour()
        {
            terminal = GUI.defaultTerminal;

            var sel = new SelectObject() { fineSelectOnHandle = true };
            sel.Name = "handle_select";
            sel.feedback = (tuples, _) =>
            {
                // Each picked name is offered to every positioning method's instance in
                // configuration order, and the first non-null UISelection wins; an entry stays
                // null when no method claims the name.
                selection = [ .. tuples.Select(p => Configuration.conf.positioning
                    .Select(loc => loc.GetInstance().ExtractSelection(p.Item1))
                    .FirstOrDefault(c => c != null)
                ) ];
                Console.WriteLine($"Selected {selection.Length}=[{string.Join(",", selection.Select(p => p.frame.id))}]");
            };
            sel.SetSelectionMode(SelectObject.SelectionMode.RANGED, 10);
            sel.Start();
            // Registered so the daemon can re-mark handles selectable after NotifyHandleAdded;
            // removed again in the IfTerminalQuit callback.
            lock (selOps)
            {
                selOps.Add(sel);
            }
            // Hides every prop whose name starts with "U!" in the default terminal; the layout
            // viewport re-enables "U!cl.*" for its own terminal only.
            new SetWorkspacePropDisplayMode() { mode = SetWorkspacePropDisplayMode.PropDisplayMode.HideAllProps, nameRegex = "(^(U!.+)$)" }.IssueToDefault();
            new SetAppearance() { voxel_quantize = 0.4f }.IssueToDefault();
            GUI.DeclareToolBar(StatusToolbarHandler(), Panel.ToolbarAnchor.BottomLeft);
            GUI.DeclareToolBar(ToolsPanelHandler(), Panel.ToolbarAnchor.TopLeft).BringToFront();
            var mainPanel = GUI.PromptPanel(MainPanelHandler());
            #region main renderer
            {
                // Shared by every DetourUI instance and started by whichever ShowDetour runs
                // first.
                if (_mainRenderer == null)
                {
                    _mainRenderer = new Thread(MainRendererLoop) { Name = "DetourUI-MainRenderer" };
                    _mainRenderer.Start();
                }
            }
            #endregion
            mainPanel.IfTerminalQuit(() =>
            {
                lock (selOps)
                {
                    selOps.Remove(sel);
                }
            });
        }
        static List<SelectObject> selOps = [];
        public UISelection[] selection = [];

        private Action<ToolbarPanelBuilder> ToolsPanelHandler()
        {
            return tpb =>
            {
                // The toolbar guizmo pairs results and selection by index: result i is written to
                // selection[i].frame, converted from metres to millimetres, and its heading is
                // derived with the same quaternion formula as the layout guizmo.
                if (tpb.Button("\uF047/\uF021", "", "", "dt-tb-move-rotate", ga != null))
                {
                    ga = new GuizmoAction() { terminal = terminal, type = GuizmoAction.GuizmoType.TRANSLATION, realtimeResult = true,
                        feedback = (results, _) =>
                        {
                            for (int i=0;i<results.Length;i++)
                            {
                                var (name, pos, rot) = results[i];
                                var frame = selection[i].frame;
                                // Sets the same labeled flags the Lock button sets before writing
                                // the new pose.
                                frame.labeledXY = frame.labeledTh = true;
                                frame.NotifyPropertyChanged();
                                // The current pose and its labeled copy receive the same value.
                                frame.lx = frame.x = pos.X * 1000;
                                frame.ly = frame.y = pos.Y * 1000;
                                var sinYaw = 2f * (rot.W * rot.Z + rot.Y * rot.X);
                                var cosYaw = 1f - 2f * (rot.Z * rot.Z + rot.X * rot.X);
                                frame.th = frame.lth = (float)(Math.Atan2(sinYaw, cosYaw) / Math.PI * 180);
                            }
                        }
                    };
                    // Both completion paths clear ga so the next button press can create a fresh
                    // guizmo.
                    ga.finished = () =>
                    {
                        ga = null;
                    };
                    ga.terminated = () => 
                    {
                        ga = null;
                    };
                    ga.Start();
                }
                // Marks every selected frame with deletionType 10, then trims each affected map.
                if (tpb.Button("\uF1F8", "alt+d", "", "dt-tb-delete"))
                {
                    foreach(var p in selection)
                    {
                        p.frame.deletionType = 10;
                    }
                    // Distinct makes a map that holds several selected frames get trimmed only
                    // once.
                    foreach(var p in selection.Select(p => p.map).Distinct())
                    {
                        p.Trim();
                    }
                }
                // Lock and Unlock set or clear both labeled flags on every selected frame and
                // raise property-changed for each.
                if (tpb.Button("\uF023 Lock", "", "", "dt-tb-lock"))
                {
                    foreach(var p in selection)
                    {
                        p.frame.labeledTh = p.frame.labeledXY = true;
                        p.frame.NotifyPropertyChanged();
                    }
                }
                if (tpb.Button("\uF09C", "", "", "dt-tb-unlock"))
                {
                    foreach(var p in selection)
                    {
                        p.frame.labeledTh = p.frame.labeledXY = false;
                        p.frame.NotifyPropertyChanged();
                    }
                }
                // Needs exactly two selected keyframes on the same map; the map is then used as a
                // SLAMMap and ImmediateCheck runs between the two frames.
                if (tpb.Button("\uF0C1 Correlate", "", "", "dt-tb-correlate"))
                {
                    if (selection.Length == 2 && selection[0] is UISelection src && selection[1] is UISelection dst && src.map == dst.map)
                    {
                        (src.map as SLAMMap)!.ImmediateCheck(src.frame, dst.frame);
                    }
                    else
                    {
                        // Shows an alert asking for two keyframes from the same layer; the return
                        // ends this toolbar pass, so the remaining button is not built on that
                        // pass.
                        UITools.Alert("需要选择同图层的两个关键帧");
                        return;
                    }
                }
                tpb.Button("\uF127", "", "", "dt-tb-uncorrelate");
            };
        }
        /// <summary>
        /// Shows the latest cart pose and l_step, and asks for a repaint on every pass so the
        /// labels follow CartLocation.latest. Example: x = 1234.56 and th = 12.3456 display as
        /// "1234.6" and "12.35°".
        /// </summary>
        private Action<ToolbarPanelBuilder> StatusToolbarHandler()
        {
            return pb =>
            {
                var pos = CartLocation.latest;
                pb.Label($"{"\uF192"} {pos.x:0.0},{pos.y:0.0}mm {pos.th:0.00}°");
                pb.Separator();
                pb.Label($"{"\uF188"} ls={pos.l_step}");
                pb.Panel.Repaint(false);
            };
        }
        /// <summary>
        /// Builds the main panel: pose commands, persisted checkboxes, the toolbox that opens every
        /// editor window, and a Save button.
        /// </summary>
        private PanelBuilder.CycleGUIHandler MainPanelHandler()
        {
            return pb =>
            {
                pb.Panel.ShowTitle("DetourLite");
                if (pb.ButtonGroup("Commands", ["Start All", "Relocalize", "Drag&Set Pose", "Input Pose"], out var button))
                {
                    if (button == 0)
                    {
                        DetourLib.StartAll();
                    }
                    else if (button == 1)
                    {
                        DetourLib.Relocalize();
                    }
                    else if (button == 2)
                    {
                        // Drag&Set Pose: the stroke's start sets the position in millimetres and
                        // its direction sets the heading. Example: start (1, 2) m and end (2, 3) m
                        // give SetLocation(1000, 2000, 45°). The feedback keeps overwriting the
                        // captured st and ed, and finished uses the last values.
                        var st = System.Numerics.Vector3.Zero;
                        var ed = System.Numerics.Vector3.Zero;
                        var op = new FollowMouse() { method = FollowMouse.FollowingMethod.Stroke };
                        op.finished = () =>
                        {
                            DetourLib.SetLocation(new(
                                st.X * 1000f, st.Y * 1000f,
                                (float)(Math.Atan2(ed.Y - st.Y, ed.X - st.X) / Math.PI * 180)
                                ));
                        };
                        op.terminated = () =>
                        {
                            Console.WriteLine("User not setting position");
                        };
                        op.feedback = (feedback, _) =>
                        {
                            st = feedback.mouse_start_XYZ;
                            ed = feedback.mouse_end_XYZ;
                        };
                        op.Start();
                    }
                    else if (button == 3)
                    {
                        // Prefills the current pose, parses "X,Y,Theta" and calls SetLocation only
                        // when at least three comma parts parse as floats (current culture); extra
                        // parts are ignored. Example: "100,200,90" sets x = 100, y = 200, th = 90;
                        // any other input leaves the pose unchanged.
                        UITools.Input("Enter X,Y,Theta", $"{CartLocation.latest.x},{CartLocation.latest.y},{CartLocation.latest.th}", out var input, "X,Y,Theta", "Set Vehicle Pose");
                        try
                        {
                            var parts = input.Split(',');
                            if (parts.Length >= 3 &&
                                float.TryParse(parts[0], out float x) &&
                                float.TryParse(parts[1], out float y) &&
                                float.TryParse(parts[2], out float th))
                            {
                                DetourLib.SetLocation(new(x, y, th));
                            }
                        }
                        catch (Exception)
                        {
                            // 输入解析失败，忽略错误
                        }
                    }
                }

                // Both checkboxes write detour.json as soon as they change.
                if (pb.CheckBox("Auto-Start", ref Configuration.conf.autoStart))
                {
                    Configuration.ToFile("detour.json");
                }

                if (pb.CheckBox("Record Latest Pose", ref Configuration.conf.recordLastPos))
                {
                    Configuration.ToFile("detour.json");
                }
                if (Configuration.conf.recordLastPos)
                {
                    pb.Label($"  {"\uF017"} Every {Configuration.conf.recordPosInterval}ms");
                    pb.SameLine(10);
                    if (pb.Button("Modify"))
                    {
                        // Accepts a float and truncates it: "250.7" becomes 250 ms. This branch
                        // does not write detour.json; the value is saved only by a later Save
                        // Configuration.
                        if (UITools.Input("Enter new interval in milliseconds", $"{Configuration.conf.recordPosInterval}", out var ires, "milliseconds", "Set new pose recording interval") &&
                            float.TryParse(ires, out var val))
                        {
                            Configuration.conf.recordPosInterval = (int)val;
                            pb.Panel.Repaint(false);
                        }
                    }
                }


                if (pb.ButtonGroup("Detour Toolbox", ["\uF013 Vehicle Layout", "\uF248 Graph Optimization", "\uF0C1 Pose Coupler", "\uF05B Odometries", "\uF279 Mappings", "\uF0FE Other settings"], out var tb))
                {
                    if (tb == 0)
                    {
                        // Component types found across loaded assemblies, listed in the Add
                        // Component menu by their documented name.
                        var ts = AsmHelper.Of<DetourCore.CartDefinition.LayoutDefinition.Component>(AsmHelper.StaticGetAllTypes());
                        // Vehicle Layout window. Each pass creates the viewport if needed, draws
                        // the component list with Add, Delete, Move and Rotate controls and the
                        // contour redraw controls, and opens the inspector for the component
                        // chosen in the list.
                        vehicleLayout = GUI.PromptOrBringToFront(pb =>
                        {
                            // Closing order: end contour redraw so no pick stays on the viewport,
                            // close the viewport, reset the selection op and its issued flag so
                            // the next opening builds fresh ones, and decrement the viewer count
                            // so the renderer idles.
                            if (pb.Closing())
                            {
                                StopContourRedraw();
                                _layoutViewport!.Exit();
                                _layoutViewport = null;
                                lock (_layoutSelSync) { _layoutSelectOp = null; _layoutSelectablesIssued = false; }
                                layoutViewer--;
                                pb.Panel.Exit();
                                return;
                            }
                            pb.Panel.ShowTitle("Vehicle Layout");
                            // Radio index 0 means orthographic and 1 perspective; a change is
                            // applied at once when a viewport exists and is stored for the next
                            // opening.
                            var view = _layoutOrthographic ? 0 : 1;
                            if (pb.RadioButtons("View", ["Orthogonal", "Perspective"], ref view))
                            {
                                _layoutOrthographic = view == 0;
                                if (_layoutViewport != null)
                                {
                                    new SetCamera() { projectionMode = _layoutOrthographic
                                        ? SetCamera.ProjectionMode.orthogonal
                                        : SetCamera.ProjectionMode.perspective }
                                        .IssueToTerminal(_layoutViewport);
                                }
                            }
                            // Runs on the first pass after opening; the viewport panel is placed
                            // relative to the layout panel.
                            if (_layoutViewport == null)
                            {
                                _layoutViewport = GUI.PromptWorkspaceViewport((panel) =>
                                    panel.ShowTitle("Visualize Vehicle Layout").InitPosRelative(vehicleLayout!, 0, 0, 1f,0, 0, 0));
                                // Start the layout renderer thread only once and keep it alive across window
                                // open/close; it idles while no layout viewer is open.
                                if (_layoutRenderer == null)
                                {
                                    // Every 30 ms while a viewer is open, redraws the X axis arrow
                                    // and chassis contour on "U!cl-basic", then each component on
                                    // its own "U!cl-{name}:" painter, together with a transform
                                    // prop that places it. The thread never exits and keeps idling
                                    // after the window closes.
                                    _layoutRenderer = new Thread(() =>
                                    {
                                        var mainPainter = Painter.GetPainter("U!cl-basic");
                                        while (true)
                                        {
                                            Thread.Sleep(30);
                                            if (layoutViewer == 0) continue;
                                            mainPainter.Clear();
                                            mainPainter.DrawVector(Vector3.Zero, Vector3.UnitX, Color.Red, 3, 30);
                                            DrawContourMM(mainPainter, Configuration.conf.layout.chassis.contour, Color.White, 2f);
                                            foreach (var f in Configuration.conf.layout.components)
                                            {
                                                var name = $"U!cl-{f.name}:";
                                                var painter = Painter.GetPainter(name);
                                                // Cleared even when draw_layout is off, so turning
                                                // off Display Sensor removes the earlier drawing.
                                                painter.Clear();
                                                if (f.draw_layout)
                                                {
                                                    f.DrawLayout(painter, name);
                                                    // Places the component's drawing in cart
                                                    // coordinates; for example (500, −200, 300) mm
                                                    // becomes (0.5, −0.2, 0.3) m, with the orientation
                                                    // taken from its QT quaternion.
                                                    Workspace.Prop(new TransformObject()
                                                    {
                                                        name = name + "*",
                                                        coord = TransformObject.Coord.Cart,
                                                        pos = new Vector3(f.x, f.y, f.z) / 1000f,
                                                        quat = f.QT.Q
                                                    });
                                                }
                                            }
                                            // Mark the component layers selectable once the selection op exists.
                                            if (_layoutSelectOp != null)
                                            {
                                                // Sent from the renderer once the selection op
                                                // exists, after this pass has drawn the component
                                                // layers, and only once per op.
                                                if (!_layoutSelectablesIssued)
                                                {
                                                    _layoutSelectOp.SetObjectSelectable("U!cl-.*");
                                                    _layoutSelectablesIssued = true;
                                                }
                                            }
                                        }
                                    })
                                    { Name = "LayoutRenderer" };
                                    _layoutRenderer.Start();
                                }
                                // Counted only when a viewport is actually created, which matches
                                // the single decrement on closing.
                                layoutViewer++;
                                // For this viewport only, component props show with default
                                // selection, reversing the main view's hide-all rule for "U!cl"
                                // names.
                                new SetWorkspacePropDisplayMode() { mode = SetWorkspacePropDisplayMode.PropDisplayMode.ShowDefaultSelection, nameRegex = "U!cl.*" }
                                   .IssueToTerminal(_layoutViewport);
                                // Projection and a camera distance of 1 are reapplied every time a
                                // viewport is created, so the chosen view survives closing and
                                // reopening.
                                new SetCamera() { projectionMode = _layoutOrthographic
                                        ? SetCamera.ProjectionMode.orthogonal
                                        : SetCamera.ProjectionMode.perspective,
                                        distance = 1f }
                                    .IssueToTerminal(_layoutViewport);
                                // Prime the selection op on open so the first pick already works
                                EnsureLayoutSelectionOp();
                            }
                            // A viewport pick becomes the list's highlighted index; −1 means
                            // nothing is highlighted.
                            var idx = _layoutSelectedComponent is { } _sel
                                ? Configuration.conf.layout.components.IndexOf(_sel)
                                : -1;
                            // edit is the index the list box returns; a negative value means no
                            // entry was chosen this pass.
                            var edit = pb.ListBox("Components", [.. Configuration.conf.layout.components.Select(p => p.name)], 5, selectionIndex: idx);
                            pb.PopMenuButton("\uF067 Add Component", [
                                    .. ts.Select(t =>{
                                        var tname = t.GetDocument()?.Name ?? "";
                                        return new MenuItem(tname, () => {
                                            // Each menu type must have a public parameterless
                                            // constructor; the new component is appended with its
                                            // default values.
                                            Configuration.conf.layout.components.Add((DetourCore.CartDefinition.LayoutDefinition.Component)t.GetConstructor([])!.Invoke([]));
                                            vehicleLayout?.Repaint(false);
                                        });
                                    })
                                ]);
                            // With no list choice, the component picked earlier (in the list or in
                            // the viewport) stays the target of the buttons.
                            var comp = edit >= 0 ? Configuration.conf.layout.components[edit] : _layoutSelectedComponent;
                            _layoutSelectedComponent = comp;
                            // Guizmo move/rotate on the currently selected component.
                            pb.SameLine(6);
                            // Removes the component, clears the selection, closes its inspector
                            // (keyed by the component object) and returns, so the rest of the pass
                            // does not use the removed component.
                            if (pb.Button("\uF1F8", "", "", "", comp == null))
                            {
                                Configuration.conf.layout.components.Remove(comp!);
                                _layoutSelectedComponent = null;
                                GUI.GetPanelInstancingObject(comp!)?.Exit();
                                pb.Panel.Repaint(false);
                                return;
                            }
                            // Move and Rotate are disabled while no component is chosen or a
                            // layout guizmo is already running.
                            if (pb.Button("\uF047 Move", "", "", "", comp == null || _layoutGuizmo != null))
                            {
                                StartLayoutGuizmo(comp!, GuizmoAction.GuizmoType.TRANSLATION);
                            }
                            pb.SameLine(6);
                            if (pb.Button("\uF01E Rotate", "", "", "", comp == null || _layoutGuizmo != null))
                            {
                                StartLayoutGuizmo(comp!, GuizmoAction.GuizmoType.ROTATION);
                            }
                            // Contour redraw mode to redraw the chassis contour for the vehicle.
                            if (!_contourRedrawActive)
                            {
                                // Starting a redraw throws away the old point list; the contour
                                // itself is replaced by the first pick's point.
                                if (pb.Button("Redraw Chassis contour"))
                                {
                                    StartContourRedraw();
                                }
                            }
                            else
                            {
                                pb.Label("Redraw active: left-click to add points; right-click to cancel, or press Done.");
                                if (pb.Button("Done redraw"))
                                {
                                    StopContourRedraw();
                                }
                            }
                            // Show the inspector for the component picked in the list.
                            if (comp != null && edit > -1)
                            {
                                // The inspector opens here only for a list choice; viewport picks
                                // open it from the selection op's feedback instead.
                                EnsureLayoutSelectionOp();
                                EnsureComponentSelection(comp);
                                ShowComponent(comp);
                            }
                        });

                    }
                    else if (tb == 1)
                    {
                        // Graph optimizer window. Exit on closing is not followed by a return, so
                        // that pass still builds the rest of the panel.
                        GUI.PromptOrBringToFront(pb =>{
                            if (pb.Closing())
                            {
                                pb.Panel.Exit();
                            }
                            pb.Panel.ShowTitle("Graph Optimization");
                            pb.Label("\uF013 Graph Optimizer");
                            pb.SameLine(10);
                            if (pb.CheckBox("Use", ref GraphOptimizer.Use))
                            {
                                pb.Panel.Repaint(true);
                            }
                            // An objective not in the list falls back to the last entry; for
                            // example objfun "xyz" gives index −1 → 2 → "tr", which is then
                            // written back.
                            var constrs = new[] { "t", "r", "tr" };
                            var obj = Array.IndexOf(constrs, GraphOptimizer.objfun);
                            if (obj < 0) obj = constrs.Length - 1;
                            pb.DropdownBox("Objective", constrs, ref obj);
                            // Written back on every pass, so the optimizer always holds one of the
                            // three listed values.
                            GraphOptimizer.objfun = constrs[obj];
                            pb.Label($"iter={GraphOptimizer.iterN}, OPS={GraphOptimizer.OPS}, it_ms={GraphOptimizer.iterationTime}");
                            pb.Label("state=" + GraphOptimizer.state);
                            pb.SameLine(10);
                            if (pb.Button("Clear edges"))
                            {
                                GraphOptimizer.Clear();
                            }
                            pb.Panel.Repaint(false);
                        });
                    }
                    else if (tb == 2)
                    {
                        GUI.PromptOrBringToFront(pb =>{
                            if (pb.Closing())
                            {
                                pb.Panel.Exit();
                            }
                            pb.Panel.ShowTitle("Pose Coupler");
                            pb.Label("\uF0C1 Pose Coupler");
                            pb.Label($"{TightCoupler.computeStat}");
                            pb.Label($"discarding: {TightCoupler.discarding}");
                            pb.Label($"scores: {TightCoupler.CouplingScores}");
                            pb.SameLine(10);
                            if (pb.Button("Reset TC"))
                            {
                                // Reset receives a callback that sets G.IsSettingPosition.
                                TightCoupler.Reset(() =>
                                {
                                    G.IsSettingPosition = true;
                                });
                            }
                            pb.Panel.Repaint(false);
                        });
                    }
                    else if (tb == 3)
                    {
                        // Odometry windows: the list of configured odometries, Add by type,
                        // Delete, and an inspector for the chosen entry.
                        var ts = AsmHelper.Of<Odometry.OdometrySettings>(AsmHelper.StaticGetAllTypes());
                        GUI.PromptOrBringToFront(pb =>
                        {
                            if (pb.Closing())
                            {
                                pb.Panel.Exit();
                            }
                            pb.Panel.ShowTitle("Odometries");
                            var edit = pb.ListBox("Existing Odometries", [.. Configuration.conf.odometries.Select(p => p.name)], 5);
                            pb.PopMenuButton("\uF067 Add Odometry", [
                                .. ts.Select(t =>{
                                    var tname = t.GetDocument()?.Name ?? "";
                                    return new MenuItem(tname, () => {
                                        // The suggested name counts existing entries, so with two
                                        // odometries the default is "odometry_2"; the entry is
                                        // added only if the input dialog returns true.
                                        if (UITools.Input("Enter name for " + tname, $"odometry_{Configuration.conf.odometries.Count}", out var input, tname, "Enter name")){
                                            var ins = (Odometry.OdometrySettings)t.GetConstructor([])!.Invoke([]);
                                            ins.name = input;
                                            Configuration.conf.odometries.Add(ins);
                                            ShowOdometry(ins);
                                        }
                                    });
                                })
                                ]);
                            pb.SameLine(6);
                            // The trash button is disabled while nothing in the list is chosen.
                            if (pb.Button("\uF1F8##Trash", "", "", "", edit is < 0))
                            {
                                var del = Configuration.conf.odometries[edit];
                                Configuration.conf.odometries.Remove(del);
                                // Odometry inspectors are keyed by the runtime instance from
                                // GetInstance, so that instance is used to find and close it.
                                GUI.GetPanelInstancingObject(del.GetInstance())?.Exit();
                                pb.Panel.Repaint(false);
                                return;
                            }
                            if (edit >= 0)
                            {
                                ShowOdometry(Configuration.conf.odometries[edit]);
                            }
                        });
                    }
                    else if (tb == 4)
                    {
                        // Mapping windows: the list of positioning methods, Add by type, Delete,
                        // and the locator inspector.
                        var ts = AsmHelper.Of<DetourCore.LocatorTypes.Locator.PosSettings>(AsmHelper.StaticGetAllTypes());
                        mappingPanel = GUI.PromptOrBringToFront(pb =>
                        {
                            if (pb.Closing())
                            {
                                pb.Panel.Exit();
                            }
                            pb.Panel.ShowTitle("Mapping");
                            var edit = pb.ListBox("Existing Methods", [.. Configuration.conf.positioning.Select(p => p.name)], 5);
                            pb.PopMenuButton("\uF067 Add Mapping", [
                                .. ts.Select(t => {
                                    var tname = t.GetDocument()?.Name ?? "";
                                    return new MenuItem(tname, () => {
                                        // Every listed type must carry PosSettingsTypeAttribute;
                                        // its nameDefault prefills the name prompt.
                                        var tdefault = t.GetCustomAttribute<PosSettingsTypeAttribute>()!.nameDefault;
                                        if (UITools.Input("Enter name for "+ tname, tdefault, out var input, tdefault, "Enter name")){
                                            var ins = (DetourCore.LocatorTypes.Locator.PosSettings)t.GetConstructor([])!.Invoke([]);
                                            ins.name = input;
                                            Configuration.conf.positioning.Add(ins);
                                            ShowLocator(ins);
                                            pb.Panel.Repaint(false);
                                        }
                                    });
                                })
                                ]);
                            pb.SameLine(6);
                            if (pb.Button("\uF1F8##Trash", "", "", "", edit is < 0))
                            {
                                var del = Configuration.conf.positioning[edit];
                                Configuration.conf.positioning.Remove(del);
                                GUI.GetPanelInstancingObject(del)?.Exit();
                                pb.Panel.Repaint(false);
                                return;
                            }
                            if (edit >= 0)
                            {
                                ShowLocator(Configuration.conf.positioning[edit]);
                            }
                        });
                    }
                    else if (tb == 5)
                    {
                        GUI.PromptOrBringToFront(pb =>{
                            if (pb.Closing())
                            {
                                pb.Panel.Exit();
                            }
                            pb.Panel.ShowTitle("Other settings");
                            // These checkboxes change the configuration in memory only; Save
                            // configuration writes detour.json.
                            pb.CheckBox("Use TightCoupler", ref Configuration.conf.useTC);
                            pb.CheckBox("Debug", ref Configuration.conf.debug);
                            pb.CheckBox("Use GPU", ref Configuration.conf.useGPU);
                            pb.CheckBox("Reboot if needed", ref Configuration.conf.autoRebootIfNeeded);
                            // Once need_reboot is set, the button is replaced by a label.
                            if (G.need_reboot)
                            {
                                pb.Label("... Need Reboot");
                            }
                            else if (pb.Button("Need reboot"))
                            {
                                G.need_reboot = true;
                            }
                            pb.Separator();
                            // Guru settings go through ShowPSA with a null status and no actions,
                            // so only the Properties tab has content.
                            pb.Label("Guru options");
                            // Show the guru options inline in this panel
                            ShowPSA(pb, Configuration.conf.guru.GetType().GetFields(), 
                                [.. Configuration.conf.guru.GetType().GetFields().Where(f => Attribute.IsDefined(f, typeof(CartDefinition.StatusMember)))],
                                Configuration.conf.guru, null, []);
                            pb.SameLine(10);
                            if (pb.Button("Save configuration"))
                            {
                                Configuration.ToFile("detour.json");
                            }
                            pb.Panel.Repaint(false);
                        });
                    }
                }
                pb.Separator();
                // Writes the whole current configuration, including unsaved changes from other
                // windows, to detour.json.
                if (pb.Button("Save Configuration", "", "", "", false))
                {
                    Configuration.ToFile("detour.json");
                }
            };
        }

        /// <summary>
        /// Three-tab editor. Properties lists each field as JSON and applies an edit by parsing
        /// {"field": input} onto c with PopulateObject, so the input must be a JSON literal: 1.5
        /// for a number, "abc" with quotes for a string. Status shows StatusMember fields via
        /// ToString; Actions invokes a chosen method with no arguments.
        /// </summary>
        private void ShowPSA(PanelBuilder pb, FieldInfo[] fields, FieldInfo[] sfields, object c, object? status, MethodInfo[] alist)
        {
            var tab = pb.TabButtons("cedit", ["Properties", "Status", "Actions"]);
            if (tab == 0)
            {
                // Each row holds the JSON value, the field name and its documented description, or
                // "N/A" when there is none.
                var pvals = fields.Select(f => new TableRow<string, string, string>(JsonConvert.SerializeObject(f.GetValue(c)), f.Name, f.GetDocument()?.Description ?? "N/A")).ToArray();
                pb.Table("Properties", ["Name", "Value"], pvals.Length, (row, i) =>
                {
                    row.Label("\uF02B " + pvals[i].name, pvals[i].hint);
                    if (row.Label(pvals[i].val))
                    {
                        if (UITools.Input($"Enter value for {pvals[i].name}({pvals[i].hint})", pvals[i].val, out var input, pvals[i].val, "Input Required")){
                            // After an edit this panel and the layout and mapping windows are
                            // repainted, so drawings that depend on the value refresh.
                            JsonConvert.PopulateObject("{\"" + pvals[i].name + "\":" + input + "}", c);
                            pb.Panel.Repaint(true);
                            vehicleLayout?.Repaint(false);
                            mappingPanel?.Repaint(false);
                        }
                    }
                }, 15);
            }
            else if (tab == 1 && status != null)
            {
                // Status values use ToString, with "N/A" for null; the hint is the documented name
                // and can be null.
                var svals = sfields.Select(f => new TableRow<string, string, string>(f.GetValue(status)?.ToString() ?? "N/A", f.Name, f.GetDocument()?.Name)).ToArray();
                pb.Table("Properties", ["Name", "Value"], svals.Length, (row, i) =>
                {
                    row.Label("\uF02B " + svals[i].name, svals[i].hint);
                    row.Label(svals[i].val);
                }, 15);
                // Repainted every pass while the Status tab is open, so live values keep updating.
                pb.Panel.Repaint(false);
            }
            else if (tab == 2)
            {
                if (pb.ButtonGroup("Actions", [.. alist.Select(p => p.Name)], out var tsel))
                {
                    // The method runs on c when its declaring type matches c, otherwise on status.
                    // ShowLocator collects methods from the runtime instance, which it passes as
                    // status, so those run on the instance; ShowComponent collects them from the
                    // component itself.
                    alist[tsel].Invoke(alist[tsel].DeclaringType!.IsInstanceOfType(c) ? c : status, []);
                }
            }
        }

        /// <summary>
        /// Locator inspector: editable fields come from the settings type, status fields and
        /// actions from the runtime instance. The panel is keyed by that instance so reopening
        /// brings it to front; the locator draws its own controls before the shared tabs.
        /// </summary>
        private void ShowLocator(DetourCore.LocatorTypes.Locator.PosSettings settings)
        {
            var c = settings.GetInstance();
            var fields = settings.GetType().GetFields();
            var sfields = c.GetType().GetFields().Where(f => Attribute.IsDefined(f, typeof(CartDefinition.StatusMember))).ToArray();
            var alist = c.GetType().GetMethods().Where(info => Attribute.IsDefined(info, typeof(CartDefinition.MethodMember))).ToArray();
            GUI.PromptOrBringToFront(pb =>
            {
                if (pb.Closing())
                {
                    pb.Panel.Exit();
                }
                pb.Panel.ShowTitle("\uF140 " + settings.name).SetDefaultDocking(Panel.Docking.R);
                pb.Separator();
                c.DrawUI(pb, this);
                pb.Separator();
                ShowPSA(pb, fields, sfields, settings, c, alist);
                pb.Panel.Repaint(false);
            }, instancingObject: c);
        }

        /// <summary>
        /// Odometry inspector: like the locator inspector but without custom controls, keyed by the
        /// odometry's runtime instance.
        /// </summary>
        private void ShowOdometry(Odometry.OdometrySettings settings)
        {
            var c = settings.GetInstance();
            var fields = settings.GetType().GetFields();
            var sfields = c.GetType().GetFields().Where(f => Attribute.IsDefined(f, typeof(CartDefinition.StatusMember))).ToArray();
            var alist = c.GetType().GetMethods().Where(info => Attribute.IsDefined(info, typeof(CartDefinition.MethodMember))).ToArray();
            GUI.PromptOrBringToFront(pb =>
            {
                if (pb.Closing())
                {
                    pb.Panel.Exit();
                }
                pb.Panel.ShowTitle("\uF05B " + settings.name).SetDefaultDocking(Panel.Docking.R);
                ShowPSA(pb, fields, sfields, settings, c, alist);
                pb.Panel.Repaint(false);
            }, instancingObject: c);
        }
        /// <summary>
        /// Component inspector keyed by the component object, so a list choice and a viewport pick
        /// of the same component reach one panel; the Display Sensor toggle edits draw_layout,
        /// which the layout renderer reads on its next pass.
        /// </summary>
        private void ShowComponent(DetourCore.CartDefinition.LayoutDefinition.Component c)
        {
            var fields = c.GetType().GetFields();
            var status = c.status;
            var sfields = status.GetType().GetFields().Where(f => Attribute.IsDefined(f, typeof(CartDefinition.StatusMember))).ToArray();
            var alist = c.GetType().GetMethods().Where(info => Attribute.IsDefined(info, typeof(CartDefinition.MethodMember))).ToArray();
            GUI.PromptOrBringToFront(pb =>
            {
                if (pb.Closing())
                {
                    pb.Panel.Exit();
                }
                pb.Panel.ShowTitle("Edit " + c.name).SetDefaultDocking(Panel.Docking.R);
                // Toggle drawing of this component in the layout viewport.
                pb.SameLine(5);
                pb.Toggle("Display Sensor", ref c.draw_layout);
                ShowPSA(pb, fields, sfields, c, status, alist);
            }, instancingObject: c);
        }

        /// <summary>
        /// The flag is cleared first so feedback arriving during End is ignored and
        /// StartNextContourPick will not chain another pick; exceptions from End are swallowed.
        /// </summary>
        private void StopContourRedraw()
        {
            _contourRedrawActive = false;
            try { _contourRedrawOp?.End(); } catch { /* op may already be torn down */ }
            _contourRedrawOp = null;
        }

        // In the Redraw Chassis contour mode:
        //   each pick appends a new point to the contour, which then follows the mouse
        //   when a pick finishes, the next pick starts right away
        //   terminating the pick or pressing Done ends the mode
        private void StartContourRedraw()
        {
            // Redraw needs an open layout viewport; otherwise nothing starts and the flag stays
            // unchanged.
            if (_layoutViewport == null) return;
            lock (_contourRedrawLock)
            {
                _contourRedrawPoints.Clear();
            }
            _contourRedrawActive = true;
            StartNextContourPick();
        }

        /// <summary>
        /// Runs one mouse-on-plane pick with realtime feedback. Its first feedback appends a point
        /// in millimetres and replaces the contour with a copy of all points; later feedback moves
        /// that last point. Example: points [0,0, 1000,0], then a pick at (1.0, 0.5) m appends
        /// 1000,500 (length 6), and a move to 1.1 m writes 1100 into contour[4].
        /// </summary>
        private void StartNextContourPick()
        {
            if (!_contourRedrawActive || _layoutViewport == null) return;
            // Each pick has its own flag, so each pick appends exactly one point.
            bool first = true;
            var op = new FollowMouse() { method = FollowMouse.FollowingMethod.MouseOnPlane };
            op.feedback = (pos, _) =>
            {
                Console.WriteLine("Feedback...");
                // Feedback still arriving after the mode was stopped is ignored.
                if (!_contourRedrawActive) return;
                if (first)
                {
                    first = false;
                    lock (_contourRedrawLock)
                    {
                        _contourRedrawPoints.Add(pos.mouse_end_XYZ.X * 1000);
                        _contourRedrawPoints.Add(pos.mouse_end_XYZ.Y * 1000);

                        // ToArray gives the contour its own array; the else branch keeps both
                        // arrays in step by writing the same values into each.
                        Configuration.conf.layout.chassis.contour = _contourRedrawPoints.ToArray();
                    }
                }
                else
                {
                    lock (_contourRedrawLock)
                    {
                        // len − 2 and len − 1 are the x and y of the point this pick appended.
                        var len = Configuration.conf.layout.chassis.contour.Length;
                        Configuration.conf.layout.chassis.contour[len - 2] = _contourRedrawPoints[len - 2] = pos.mouse_end_XYZ.X * 1000;
                        Configuration.conf.layout.chassis.contour[len - 1] = _contourRedrawPoints[len - 1] = pos.mouse_end_XYZ.Y * 1000;
                    }
                }
                vehicleLayout?.Repaint(false);
            };
            op.realtime = true;
            op.allow_same_place = true;
            // Each finished pick starts the next one, so points keep being added until the mode is
            // stopped.
            op.finished = () => { Console.WriteLine("Finished"); StartNextContourPick(); /* keep going until terminated */ };
            // Termination ends the mode; the contour keeps every point added so far.
            op.terminated = () => { Console.WriteLine("Terminated"); _contourRedrawActive = false; };
            // Stored so StopContourRedraw can end the pick that is currently running.
            _contourRedrawOp = op;
            op.StartOnTerminal(_layoutViewport);
        }
    }
}
