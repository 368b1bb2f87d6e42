using DetourCore.Types;

namespace DetourCore
{
    /// <summary>A cart pose; <see cref="latest"/> is where the program places the cart now.</summary>
    public class CartLocation : Frame
    {
        public static CartLocation latest = new();
    }
}
