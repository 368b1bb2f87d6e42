namespace DetourCore
{
    /// <summary>Small math helpers shared by the algorithms; angles in degrees unless named otherwise.</summary>
    public static class LessMath
    {
        public static float dist(float x1, float y1, float x2, float y2) => MathF.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
    }
}
