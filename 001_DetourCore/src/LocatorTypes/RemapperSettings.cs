/*
 * Holds settings for a coordinate remapper and builds its Remapper; GetInstance caches one
 * instance per settings object, so CreateInstance runs once per object, logging and loading sites
 * from the file.
 */
using DetourCore.CartDefinition;
using DetourCore.Debug;
using DetourCore.Misc;
using DetourCore.UI;
using ILGPU.Algorithms;
using static LessokajiWeaverUtilities.Utilities.I18N;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;
using static DetourCore.Debug.D;
using static DaltaRel.Names;

namespace DetourCore.LocatorTypes
{
    [PosSettingsType(Name = "Coordination Remapper", setting = typeof(Remapper), nameDefault = "gnss_map")]
    public class RemapperSettings : Locator.PosSettings
    {
        public string filename = "";
        public int mode = 0;
        protected override Locator CreateInstance()
        {
            var r = new Remapper() { settings = this, status = T18() };
            Log("Loading remmapping sites for " + name + T19() + filename);
            // An empty or whitespace-only filename skips loading, so the Remapper starts without
            // loaded sites.
            if (!string.IsNullOrWhiteSpace(filename))
            {
                r.load(filename);
            }
            return r;
        }

    }
    
}
