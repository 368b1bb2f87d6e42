/*
 * Plain data holders: a pose of x, y and th with its score, plus a run's iteration count, last
 * iterate score, weights and occurrence array.
 */
using DetourCore.Misc;
using System.Collections.Generic;

namespace DetourCore.Algorithms
{
    public class Reg2DResult
    {
        /// <summary>
        /// Created up front, so its fields can be read without a null check.
        /// </summary>
        public Reg2DPosScore result = new Reg2DPosScore();
        public List<object> iterationTrace;
        public float lastIterateScore;
        public idx[] occurences;
        public float[] weights;
        public int iters;
    }
    public class Reg2DPosScore
    {
        public float x;
        public float y;
        public float th;
        /// <summary>
        /// Reads -1 until a score is written.
        /// </summary>
        public float score = -1;
        public double phaselocker_score;
    }
}
