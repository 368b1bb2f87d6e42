namespace DetourCore.Types
{
    /// <summary>
    /// The registration of <see cref="compared"/> against <see cref="template"/>: the compared
    /// keyframe sits at (dx, dy, dth) in the template's frame, found with <see cref="score"/>.
    /// </summary>
    public class RegPair
    {
        public Keyframe template, compared;
        public float dx, dy, dth;
        public float score;
        public bool stable;
        public CycleGUI.API.PutStraightLine ui_add;
    }
}
