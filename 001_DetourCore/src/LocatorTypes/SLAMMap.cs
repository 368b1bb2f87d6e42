using DetourCore.Types;

namespace DetourCore.LocatorTypes
{
    /// <summary>A map built from keyframes registered against each other.</summary>
    public abstract class SLAMMap : Locator
    {
        /// <summary>Registers keyframe b against a right away and keeps the pair.</summary>
        public abstract void ImmediateCheck(Keyframe a, Keyframe b);
    }
}
