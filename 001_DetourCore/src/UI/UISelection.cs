using DetourCore.LocatorTypes;
using DetourCore.Types;

namespace DetourCore.UI
{
    /// <summary>
    /// Both fields stay null until assigned, so readers must handle no selection.
    /// </summary>
    public class UISelection
    {
        /// <summary>
        /// Selected map.
        /// </summary>
        public Locator map;
        /// <summary>
        /// Selected frame to display.
        /// </summary>
        public Keyframe frame;
    }
}
