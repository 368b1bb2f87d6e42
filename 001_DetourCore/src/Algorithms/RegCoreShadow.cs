using System;
using System.Diagnostics;
using System.Threading;

namespace DetourCore.Algorithms
{
    /// <summary>
    /// Re-runs registration on a CPU reference for work the GPU already finished, on a background
    /// thread. The result is only observed and reported, never fed back into the live result.
    ///
    /// The job stack is drop-oldest: when it is full, the oldest pending job is discarded.
    /// </summary>
    public class RegCoreShadow : IDisposable
    {
        public const int ImageBytes = RegCore.AlgoSize * RegCore.AlgoSize;

        readonly IShadowRegCore _core;
        public string BackendName { get; }

        readonly object _sync = new object();

        class Job
        {
            public byte[] template, compared;
            public bool   withPos;
            // Prior and gates for the pair, plus the primary's answer for exactly that pair.
            public float  px, py, pth;
            public float  thRange, xyRange;
            public float  tx, ty, tth, tconf;
            /// Optional raw capture; when present it is cropped and compared against the compared bytes.
            public byte[] raw;
        }

        readonly Job[] _stack;
        int    _count;
        long   _posted, _dropped, _ran, _errors;
        volatile bool _running = true;
        readonly Thread _thread;

        public RegCoreShadow(IShadowRegCore core, string backendName, int depth = 8)
        {
            _core = core;
            BackendName = backendName;
            // Depths below 2 are raised to 2.
            _stack = new Job[Math.Max(2, depth)];
            // A background thread never keeps the process alive on its own.
            _thread = new Thread(Worker) { Name = "RegCoreShadow-" + backendName, IsBackground = true,
                                           Priority = ThreadPriority.Lowest };
            _thread.Start();
        }

        /// <summary>
        /// Hand the shadow the mesh the primary registered with. The init itself is deferred and
        /// runs on the worker thread before the first job.
        /// </summary>
        public void MirrorInit(int width, int height, float[] meshX, float[] meshY)
        {
            // A later call replaces a pending init, but once the worker has run one, later calls
            // are never applied.
            lock (_sync) _initAction = () => _core.Init(width, height, meshX, meshY);
        }

        /// <summary>
        /// Registration-only init, deferred to the worker thread like <see cref="MirrorInit"/>.
        /// </summary>
        public void MirrorInitRegOnly()
        {
            lock (_sync) _initAction = () => _core.InitRegOnly();
        }

        /// <summary>
        /// Queue a pair for the shadow. px, py, pth, thRange and xyRange are the prior and gates for the
        /// pair; tx, ty, tth and tconf are the primary's answer for the same pair.
        /// </summary>
        public void Post(byte[] template, byte[] compared, bool withPos,
                         float px, float py, float pth, float thRange, float xyRange,
                         float tx, float ty, float tth, float tconf, byte[] raw = null)
        {
            // A pair missing either image is ignored and is not counted as posted.
            if (template == null || compared == null) return;
            lock (_sync)
            {
                // Arrays are held by reference, not copied, so overwriting them before the worker
                // runs changes what it registers.
                var j = new Job
                {
                    template = template, compared = compared, withPos = withPos,
                    px = px, py = py, pth = pth, thRange = thRange, xyRange = xyRange,
                    tx = tx, ty = ty, tth = tth, tconf = tconf,
                    raw = raw,
                };
                _posted++;
                // Drop the OLDEST unfinished job rather than the new one.
                if (_count == _stack.Length) { Array.Copy(_stack, 1, _stack, 0, _stack.Length - 1); _count--; _dropped++; }
                // With depth 8 and 8 pending, the oldest job in slot 0 is shifted out and the new
                // job lands in slot 7.
                _stack[_count++] = j;
                Monitor.Pulse(_sync);
            }
        }

        Job Pop()
        {
            lock (_sync)
            {
                while (_running && _count == 0) if (!Monitor.Wait(_sync, 200)) return null;
                if (!_running || _count == 0) return null;
                // Takes the newest job from the top of the stack, so under load the freshest pair
                // runs first while Post discards from the bottom.
                var j = _stack[--_count];
                _stack[_count] = null;
                return j;
            }
        }

        void Worker()
        {
            // The init is run here, on the worker thread, before the first job.
            while (_running)
            {
                Job j;
                try { j = Pop(); } catch { break; }
                if (j == null) continue;
                try
                {
                    if (!_inited)
                    {
                        // A job popped before any MirrorInit is discarded here and is not counted
                        // as ran, dropped or an error.
                        Action init;
                        lock (_sync) init = _initAction;
                        if (init == null) continue;   // nothing to mirror against yet
                        init();
                        _inited = true;
                    }
                    // _sw, _inited and _lastTemplate are touched only on the worker thread.
                    _sw.Restart();

                    // Reload the template only when a different template array is posted.
                    if (j.template != _lastTemplate)
                    {
                        // Templates are compared by reference, so refilling the same array in
                        // place keeps the old slot-0 template.
                        _core.Load(j.template, 0);
                        _core.Preprocess(0, 0);
                        _core.Set(0);
                        _lastTemplate = j.template;
                    }

                    // When a raw capture is present, crop it and record the mean absolute difference
                    // to the compared bytes.
                    double cropDiff = -1;
                    // cropDiff stays -1 without a raw capture or when the lengths differ; Record
                    // stores only values of 0 or more.
                    if (j.raw != null)
                    {
                        var crop = _core.Crop(j.raw, 2);
                        if (crop != null && crop.Length == j.compared.Length)
                        {
                            long d = 0; for (int i = 0; i < crop.Length; i++) d += Math.Abs(crop[i] - j.compared[i]);
                            // Mean absolute byte difference in the range 0..255; for example, a
                            // total of 5120 over 1024 bytes gives 5.
                            cropDiff = (double)d / crop.Length;
                        }
                    }

                    // COMPARED next; the template stays loaded/preprocessed in slot 0.
                    _core.Load(j.compared, 1);
                    _core.Preprocess(1, 1);

                    var o = _core.Reg(1, j.withPos, j.px, j.py, j.pth, j.thRange, j.xyRange);
                    _sw.Stop();
                    Record(j, o, _sw.Elapsed.TotalMilliseconds, cropDiff);
                }
                catch
                {
                    Interlocked.Increment(ref _errors);
                    _lastTemplate = null; // force a full reload next time rather than a stale slot
                }
            }
        }

        // ---- agreement statistics ------------------------------------------------------

        const int Window = 512;
        readonly double[] _errXy = new double[Window], _errTh = new double[Window], _confRatio = new double[Window];
        readonly double[] _ms    = new double[Window], _cropDiff = new double[Window];
        int _n, _nCrop;
        long _bothAccept, _onlyPrimary, _onlyShadow, _neither, _afterDropRuns;
        long _droppedAtLastRun;

        // Init deferred to the worker thread. _initAction is handed over under _sync;
        // _inited marks that the worker has run it.
        Action _initAction;
        bool _inited;
        byte[] _lastTemplate;

        // The accept floor. Used ONLY for classification (both/neither/gpuOnly/cpuOnly).
        public float AcceptConf = RegCore.AcceptConf;

        void Record(Job j, (float tx, float ty, float tth, float conf) r, double ms, double cropDiff)
        {
            lock (_sync)
            {
                _ran++;
                // A drop since the previous run means jobs were skipped before this one.
                if (_dropped != _droppedAtLastRun) _afterDropRuns++;
                _droppedAtLastRun = _dropped;

                // AcceptConf is read on every record, so changing it affects only later runs and
                // does not reclassify past counts.
                bool pAcc = j.tconf >= AcceptConf, sAcc = r.conf >= AcceptConf;
                if (pAcc && sAcc) _bothAccept++; else if (pAcc) _onlyPrimary++; else if (sAcc) _onlyShadow++; else _neither++;

                // _ms is a ring over the last 512 runs, so the 513th run overwrites slot 0.
                int ri = (int)((_ran - 1) % Window);
                _ms[ri] = ms;
                if (cropDiff >= 0) _cropDiff[_nCrop++ % Window] = cropDiff;

                // Gaps are scored only when both sides accept, so _n can lag _ran.
                if (pAcc && sAcc)
                {
                    // The angle gap is wrapped into [-180, 180]; for example, 179 against -179
                    // gives 358, which folds to -2 and is stored as 2.
                    double dx = r.tx - j.tx, dy = r.ty - j.ty, dt = r.tth - j.tth;
                    while (dt > 180) dt -= 360; while (dt < -180) dt += 360;
                    _errXy[_n % Window] = Math.Sqrt(dx * dx + dy * dy);
                    _errTh[_n % Window] = Math.Abs(dt);
                    _confRatio[_n % Window] = j.tconf > 0 ? r.conf / j.tconf : 0;
                    _n++;
                }
            }
        }

        static double Pct(double[] buf, int n, double p)
        {
            // Returns NaN when empty; Report and Snapshot call it only with a positive count.
            if (n <= 0) return double.NaN;
            // After a wrap, all 512 slots are used. Sorting a copy leaves the ring order intact.
            var s = new double[Math.Min(n, buf.Length)];
            Array.Copy(buf, s, s.Length);
            Array.Sort(s);
            // Rounds the index down: with 10 samples, p=.9 picks index 8 (floor of 8.1), the 9th
            // smallest.
            int i = (int)(p * (s.Length - 1));
            if (i < 0) i = 0; if (i > s.Length - 1) i = s.Length - 1;
            return s[i];
        }

        readonly Stopwatch _sw = new Stopwatch();

        /// <summary>One-line verdict: how often the GPU's accepted answer reappears, and by how much it moves.</summary>
        public string Report()
        {
            lock (_sync)
            {
                if (_ran == 0) return BackendName + ": posted=" + _posted + " dropped=" + _dropped + " ran=0 err=" + _errors;
                string s = $"{BackendName}: ran={_ran} drop={_dropped}/{_posted} ({100.0 * _dropped / Math.Max(1, _posted):0.0}%) resync={_afterDropRuns} " +
                           $"t={Pct(_ms, (int)_ran, .5):0.0}/{Pct(_ms, (int)_ran, .9):0.0}ms " +
                           $"accept both={_bothAccept} gpuOnly={_onlyPrimary} cpuOnly={_onlyShadow} none={_neither}";
                if (_n > 0) s += $" | dxy={Pct(_errXy, _n, .5):0.00}/{Pct(_errXy, _n, .9):0.00}px dth={Pct(_errTh, _n, .5):0.000}/{Pct(_errTh, _n, .9):0.000}deg confRatio={Pct(_confRatio, _n, .5):0.00}";
                if (_nCrop > 0) s += $" | crop|d|={Pct(_cropDiff, _nCrop, .5):0.00}";
                if (_errors > 0) s += $" | EXC={_errors}";
                return s;
            }
        }

        /// <summary>Structured form of the statistics.</summary>
        public System.Collections.Generic.Dictionary<string, object> Snapshot()
        {
            lock (_sync)
            {
                var d = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["backend"] = BackendName, ["posted"] = _posted, ["ran"] = _ran, ["dropped"] = _dropped,
                    ["dropPct"] = _posted > 0 ? Math.Round(100.0 * _dropped / _posted, 1) : 0.0,
                    ["queued"] = _count, ["resyncAfterDrop"] = _afterDropRuns, ["exceptions"] = _errors,
                    ["acceptBoth"] = _bothAccept, ["acceptGpuOnly"] = _onlyPrimary, ["acceptCpuOnly"] = _onlyShadow, ["acceptNeither"] = _neither,
                    ["scored"] = _n,
                };
                // Timings exist only for jobs the worker actually ran.
                if (_ran > 0) { d["msMedian"] = Math.Round(Pct(_ms, (int)_ran, .5), 1); d["msP90"] = Math.Round(Pct(_ms, (int)_ran, .9), 1); }
                if (_n > 0)
                {
                    d["dxyMedianPx320"] = Math.Round(Pct(_errXy, _n, .5), 3); d["dxyP90Px320"] = Math.Round(Pct(_errXy, _n, .9), 3);
                    d["dthMedianDeg"] = Math.Round(Pct(_errTh, _n, .5), 4);   d["dthP90Deg"] = Math.Round(Pct(_errTh, _n, .9), 4);
                    d["confRatioMedian"] = Math.Round(Pct(_confRatio, _n, .5), 3);
                }
                if (_nCrop > 0) d["cropAbsDiffMedian"] = Math.Round(Pct(_cropDiff, _nCrop, .5), 3);
                return d;
            }
        }

        public void Dispose()
        {
            // Clearing _running before PulseAll lets a waiting Pop wake and return null. The join
            // waits for a registration in progress to finish before the core is disposed.
            _running = false;
            lock (_sync) Monitor.PulseAll(_sync);
            try { _thread.Join(); } catch { }
            try { _core.Dispose(); } catch { }
        }
    }
}
