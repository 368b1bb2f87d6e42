namespace DetourCore
{
    /// <summary>Small math helpers shared by the algorithms; angles in degrees unless named otherwise.</summary>
    public static class LessMath
    {
        public static float dist(float x1, float y1, float x2, float y2) => MathF.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

        /// <summary>Heading in [-180, 180).</summary>
        public static float normalizeTh(float th) => ((th % 360) + 540) % 360 - 180;

        /// <summary>Pose b applied in the frame of pose a: a then b.</summary>
        public static Tuple<float, float, float> Transform2D(Tuple<float, float, float> a, Tuple<float, float, float> b)
        {
            float c = MathF.Cos(a.Item3 / 180 * MathF.PI), s = MathF.Sin(a.Item3 / 180 * MathF.PI);
            return Tuple.Create(a.Item1 + c * b.Item1 - s * b.Item2, a.Item2 + s * b.Item1 + c * b.Item2, a.Item3 + b.Item3);
        }

        /// <summary>The pose d with Transform2D(a, d) = b: b seen from a.</summary>
        public static Tuple<float, float, float> SolveTransform2D(Tuple<float, float, float> a, Tuple<float, float, float> b)
        {
            float c = MathF.Cos(a.Item3 / 180 * MathF.PI), s = MathF.Sin(a.Item3 / 180 * MathF.PI);
            float dx = b.Item1 - a.Item1, dy = b.Item2 - a.Item2;
            return Tuple.Create(c * dx + s * dy, -s * dx + c * dy, normalizeTh(b.Item3 - a.Item3));
        }
    }
}
