/*
 * A Frame that also carries a CartLocation in cl.
 */
using FundamentalLib;

namespace DetourCore.Types
{
    public class LocationFrame : Frame
    {
        public CartLocation cl;
    }
}
