namespace DetourCore.Algorithms
{
    /// <summary>Ground-texture image registration on <see cref="AlgoSize"/>-square grey images.</summary>
    public class RegCore
    {
        public const int AlgoSize = 320;

        static RegCoreShadow shadow;

        /// <summary>Name of the registration backend in use.</summary>
        public static string Type = "none";

        public static string ShadowStat => shadow?.Report();

        public static Dictionary<string, object> ShadowSnapshots() => shadow?.Snapshot();
    }
}
