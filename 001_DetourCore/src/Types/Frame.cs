/*
 * A positioned record stamped when it is created with an id and a millisecond timestamp since
 * program start. It also holds a step counter and six error terms named by axis pairs.
 */
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using FundamentalLib;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;

namespace DetourCore.Types
{
    public class Frame : CartDefinition.HavePosition
    {
        public long counter;
        /// <summary>
        /// The id is the elapsed-tick count truncated to int, so two frames created within the same
        /// tick share an id.
        /// </summary>
        public int id = (int)G.watch.ElapsedTicks;

        /// <summary>
        /// プログラム起動後のミリ秒タイムスタンプ
        /// </summary>
        public long st_time = G.watch.TimeStampMillis;
        public int l_step = 9999;
        public float errXX, errXY, errYY, errZZ, errXZ, errYZ;
    }
}
