using CycleGUI;
using DetourCore.CartDefinition;
using DetourCore.Debug;
using DetourCore.Misc;
using static LessokajiWeaverUtilities.Utilities.I18N;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static DetourCore.Debug.D;
using static DaltaRel.Names;


namespace DetourCore.LocatorTypes
{
    public class PosSettingsTypeAttribute : DocumentAttribute
    {
        public Type setting;
        public string nameDefault;
    }
    /// <summary>
    /// Abstract class of positioning.
    /// </summary>
    public abstract class Locator
    {
        /// <summary>
        /// Shared live instances, one per settings object. Only GetInstance reads and fills this
        /// map, under the lock on Configuration.conf.
        /// </summary>
        static Dictionary<PosSettings, Locator> oMap = new Dictionary<PosSettings, Locator>();

        [JsonConverter(typeof(JSONLoader<PosSettings>))]
        public abstract class PosSettings
        {
            public string name;
            public int debugLvl;

            protected abstract Locator CreateInstance();
            public void AppendDebug(string what, string additionalTag = null)
            {
                // A null tag concatenates as empty, so AppendDebug("x") posts ">x".
                Diagnosis.Post(additionalTag + ">" + what);
            }
            public Locator GetInstance()
            {
                // Locking the configuration makes the lookup and the creation one step, so two
                // callers asking for the same settings get one instance.
                lock (Configuration.conf)
                {
                    Locator ret = null;
                    if (!Locator.oMap.TryGetValue(this, out ret))
                    {
                        oMap[this] = ret = CreateInstance();
                    }
                    // This runs on every call, so ps always points to the settings object the
                    // instance was last fetched with.
                    ret.ps = this;
                    return ret;
                }
            }

            public bool ui_show = true;
        }

        /// <summary>
        /// Used for status display.
        /// </summary>
        [StatusMember]
        public long lastStatusUpdateMS;
        /// <summary>
        /// Status when not started or intialized.
        /// </summary>
        [StatusMember]
        public string _status = T17();

        /// <summary>
        /// To be displayed on the status bar.
        /// </summary>
        [StatusMember]
        public string status
        {
            get
            {
                return _status;
            }
            set
            {
                // Every status change records the time, so the display can tell how old the status
                // is.
                lastStatusUpdateMS = G.watch.TimeStampMillis; _status = value;
            }
        }

        [StatusMember(Description = "暂停使用")]
        [DocumentTranslation(Description = "停止使用", locale = "ja")]
        [DocumentTranslation(Description = "Disabled", locale = "en")]
        public bool disabled = false;

        public PosSettings ps;

        /// <summary>
        /// Whether start is called.
        /// This is set only after Start is conpleted.
        /// </summary>
        public bool started = false;

        protected Locator()
        {
        }

        public abstract void Start();
        public virtual void Stop()
        {
        }
        public virtual void Pause()
        {
        }
        public virtual void Resume()
        {
        }
        public virtual void Removed()
        {
        }

        public abstract void Trim();
        public virtual void DrawUI(PanelBuilder pb, DetourCore.UI.DetourUI detourUi)
        {

        }
        public virtual DetourCore.UI.UISelection ExtractSelection(string name)
        {
            return null;
        }
        /// <summary>
        /// Request relocalize.
        /// </summary>
        public void Relocalize()
        {
            // This raises the request; the map acts on it at once with the latest frame it has
            // from its odometry (RelocalizeNow), else with the next one. Resetting the best score
            // keeps an earlier attempt's score out of the new one.
            relocalizing = true;
            lastRelocalizeBestScore = 0;
            RelocalizeNow();
        }
        /// <summary>Acts on a relocalization request with the latest frame the map has from its odometry.</summary>
        protected virtual void RelocalizeNow()
        {
        }
        protected int relocalizedItems;
        protected bool relocalizing;
        protected bool relocalized;
        protected float lastRelocalizeBestScore = 0;
        public bool Exist()
        {
            // This turns false once the settings leave the configured positioning list, even if
            // the instance is still referenced.
            return Configuration.conf.positioning.Contains(ps);
        }
    }
}
