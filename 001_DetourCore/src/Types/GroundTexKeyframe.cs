/*
 * A map keyframe whose cropped image bytes live in one of two places. Without RecoverCroppedImage
 * they sit in a field; with it they go into a static cache capped at 1024 entries, where the least
 * recently read entry is evicted first. The bmp property builds a mirrored Bitmap from those bytes
 * on demand and registers the keyframe in bmpped. A background thread started by the static
 * constructor disposes bitmaps unused for 30 seconds and occasionally forces a full GC.
 * NotifyPropertyChanged keeps one workspace handle icon per keyframe.
 */
using CycleGUI;
using CycleGUI.API;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.Misc;
using FundamentalLib;
using LessokajiProtect;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;


namespace DetourCore.Types
{
    /// <summary>ナビグリッド地図のスナップショットの一つ</summary>
    public class GroundTexKeyframe : Keyframe
    {
        /// <summary>
        /// Set lazily by the bmp getter; disposed and set back to null by the collector thread.
        /// </summary>
        [NonSerialized]
        Bitmap _bmp = null;

        /// <summary>bitmap最終参照時刻</summary>
        [NonSerialized]
        long accTime = 0;

        /// <summary>bitmap生成済みのキーフレーム</summary>
        internal static ConcurrentDictionary<GroundTexKeyframe, int> bmpped;

        #region bitmapキャッシュByteプール

        private struct CachedValue
        {
            /// <summary>最終アクセス時刻</summary>
            public DateTime lastAccess;

            /// <summary>データ</summary>
            public byte[] payload;
        }

        /// <summary>bitmapキャッシュByteプール</summary>
        private static ConcurrentDictionary<GroundTexKeyframe, CachedValue> cached;

        #endregion

        static GroundTexKeyframe()
        {
            bmpped = new ConcurrentDictionary<GroundTexKeyframe, int>();
            cached = new ConcurrentDictionary<GroundTexKeyframe, CachedValue>();
            // Started once per process, at lowest priority; its loop never exits.
            new Thread(GarbageCollectionThread) { Priority = ThreadPriority.Lowest, Name = "TexBmpKeeper" }.Start();

            void GarbageCollectionThread()
            {
                DateTime lastCollect = DateTime.Now;
                long lastUsedMemory = Process.GetCurrentProcess().WorkingSet64;
                while (true)
                {
                    // Bitmapガベージコレクタ
                    Thread.Sleep(1000);
                    var keys = bmpped.Keys.ToArray();
                    foreach (var key in keys)
                    {
                        // Uses the same lock the bmp getter takes when it stamps accTime.
                        lock (key)
                        {
                            // もう使われてないbitmapをガベージ
                            if (key.accTime >= G.watch.TimeStampMillis - 30000)
                                continue;
                            key._bmp.Dispose();
                            key._bmp = null;
                            bmpped.TryRemove(key, out var _);
                        }
                    }

                    long nextUsedMemory = Process.GetCurrentProcess().WorkingSet64;
                    // A forced GC is considered at most once a minute after the last one. It also
                    // requires the working set to have more than doubled since the baseline taken
                    // at startup or after the last GC.
                    if (lastCollect.AddMinutes(1) < DateTime.Now)
                    {
                        if (nextUsedMemory > lastUsedMemory * 2)
                        {
                            if (TightCoupler.ixs != null)
                            {
                                // ほぼ静止している時のみGCする
                                if (Math.Abs(TightCoupler.ixs[1]) < 0.1 && Math.Abs(TightCoupler.iys[1]) < 0.1 && Math.Abs(TightCoupler.iths[1]) < 0.4)
                                {
                                    long time = G.watch.TimeStampMillis;
                                    GC.Collect();
                                    var workSetAfterGc = Process.GetCurrentProcess().WorkingSet64;
                                    var duration = G.watch.TimeStampMillis - time;
                                    // The post-GC working set becomes the new baseline for the
                                    // doubling test.
                                    lastUsedMemory = workSetAfterGc;
                                    lastCollect = DateTime.Now;
                                    Diagnosis.Post($"[GC]: duration={duration}ms, {nextUsedMemory / 1024 / 1024}MB->{workSetAfterGc / 1024 / 1024}MB");
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>このスナップショットでのナビグリッド地図表現</summary>
        public Bitmap bmp
        {
            get
            {
                lock (this)
                {
                    accTime = G.watch.TimeStampMillis;
                }
                if (_bmp != null)
                    return _bmp;

                // The bitmap is RegCore.AlgoSize pixels on each side and is flipped horizontally
                // once, when it is built.
                _bmp = Camera.BytesToBitmap(CroppedImage, RegCore.AlgoSize, RegCore.AlgoSize, 1);
                _bmp.RotateFlip(RotateFlipType.RotateNoneFlipX);

                // Registration lets the collector thread find this bitmap; a keyframe already
                // registered is left as is.
                bmpped.TryAdd(this, 0);
                return _bmp;
            }
        }

        public Func<byte[]> RecoverCroppedImage;

        public byte[] CroppedImage
        {
            get
            {
                // テーブル操作省略
                if (RecoverCroppedImage == null)
                    return nonCached;
                // On a cache miss the bytes are recovered and stored through the setter, which may
                // evict another entry. The assigned array is what is returned.
                if (!cached.TryGetValue(this, out var value))
                    return CroppedImage = RecoverCroppedImage();
                // CachedValue is a struct, so the refreshed timestamp must be written back to the
                // dictionary.
                value.lastAccess = DateTime.Now;
                cached[this] = value;
                return value.payload;
            }
            set
            {
                if (RecoverCroppedImage == null)
                {
                    nonCached = value;
                    return;
                }
                // MinByAll returns every entry sharing the oldest lastAccess, and only the first
                // of them is removed. Finding it scans the whole cache.
                if (cached.Count >= 1024)
                    // 最も古いエントリを破棄
                    cached.TryRemove(cached.MinByAll(p => p.Value.lastAccess).First().Key, out var _);
                cached[this] = new CachedValue() { lastAccess = DateTime.Now, payload = value };
            }
        }

        private byte[] nonCached;
        public override float rotationThres()
        {
            return 0.5f;
        }
        public override float translationThres()
        {
            return 20f;
        }
        public override string prefix => "gtkf_";

        [NonSerialized]
        PutHandleIcon handle;

        /// <summary>Shows the keyframe as a handle in the workspace, so it can be selected.</summary>
        public override void NotifyPropertyChanged()
        {
            // Removing the previous handle first keeps at most one handle per keyframe.
            handle?.Remove();
            // Coordinates are divided by 1000 for the workspace. Keyframes labeled in XY or in
            // heading get the gold color and a different icon.
            handle = Workspace.AddProp(new PutHandleIcon
            {
                name = $"H_{prefix}{id}",
                position = new System.Numerics.Vector3(x / 1000, y / 1000, 0),
                color = labeledXY || labeledTh ? Color.Gold : Color.SandyBrown,
                bgColor = Color.Transparent,
                icon = labeledXY || labeledTh ? "\uf329" : "\uf1b2",
            });
            DetourCore.UI.DetourUI.NotifyHandleAdded();
        }

        /// <summary>Takes the handle out of the workspace.</summary>
        internal void RemoveHandle() => handle?.Remove();


        public GroundTexVO source;
        public (float x, float y, float th) BestComputed = new(0, 0, -999);
    }
}
