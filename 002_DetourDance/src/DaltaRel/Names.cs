/*
 * Keeps a process-wide locale index and, for each message, an array of four locale slots. The
 * accessors return the slot for the current locale, or slot 0 when that slot is null. SetLocale
 * chooses the index from a prefix of a locale name, and the Tn accessors read it on every call, so
 * a change affects only later calls. Most arrays leave slot 3 empty, so that locale mostly falls
 * back to slot 0.
 */
namespace DaltaRel
{
    public class Names
    {
        /// <summary>
        /// Shared by all callers and not synchronized; it stays 0 until SetLocale runs.
        /// </summary>
        private static int locale_id = 0;

        /// <summary>
        /// Slots are indexed by locale_id: 0 is the default, 1 is for "en", 2 for "ja" and 3 for
        /// "zh". A null slot falls back to slot 0.
        /// </summary>
        private static readonly string[] trans0 = { " wait for:", "Not synchronized for ", "同期されていません: ", "Not synchronized for " };
        private static readonly string[] trans1 = { "当前正在捕捉", "Currently capturing", "現在キャプチャー中", null };
        private static readonly string[] trans2 = { "初始化捕捉", "Initialize capture", "初期化キャプチャー", null };
        private static readonly string[] trans3 = { "未开始捕获", "Capture not started", "キャプチャー未開始", null };
        private static readonly string[] trans4 = { " start capturing", "Start capturing", "キャプチャー開始", null };
        private static readonly string[] trans5 = { "初始化捕捉完毕", "Initialize capture complete", "初期化キャプチャー完了", null };
        private static readonly string[] trans6 = { "] loop interval = ", "Wait for frame", "フレーム待機", null };
        private static readonly string[] trans7 = { "ms...", "Parse frame", "フレーム解析", null };
        private static readonly string[] trans8 = { " start capturing", "Start capturing", "キャプチャー開始", null };
        private static readonly string[] trans9 = { "初始化捕捉完毕", "Initialize capture complete", "初期化キャプチャー完了", null };
        /// <summary>
        /// In slots 1 and 2, this array and trans24 to trans27 carry composite-format placeholders
        /// such as {0} or {1:0.00}, while slot 0 holds a plain fragment. Whether a result needs
        /// formatting arguments therefore depends on the locale.
        /// </summary>
        private static readonly string[] trans10 = { "[", "[{0}] loop interval = {1}ms @ {2}", "[{0}] ループ間隔 = {1}ms @ {2}", null };
        private static readonly string[] trans11 = { "] loop interval = ", "Wait for frame", "フレーム待機", null };
        private static readonly string[] trans12 = { "pts/", "Parse frame", "フレーム解析", null };
        /// <summary>
        /// Under locale 1, the null English slot makes T13 return slot 0.
        /// </summary>
        private static readonly string[] trans13 = { "] no data for 1s.", null, "] 1秒間データなし", null };
        private static readonly string[] trans14 = { "当前正在捕捉", "Currently capturing", "現在キャプチャー中", null };
        private static readonly string[] trans15 = { "初始化捕捉", "Initialize capture", "初期化キャプチャー", null };
        private static readonly string[] trans16 = { "未开始捕获", "Capture not started", "キャプチャー未開始", null };
        private static readonly string[] trans17 = { "=", "=", null, null };
        private static readonly string[] trans18 = { "当前正在捕捉", "Currently capturing", "現在キャプチャー中", null };
        private static readonly string[] trans19 = { "初始化捕捉", "Initialize capture", "初期化キャプチャー", null };
        private static readonly string[] trans20 = { "初始化捕捉完毕", "Initialize capture complete", "初期化キャプチャー完了", null };
        private static readonly string[] trans21 = { "] plannar camera OFFLINE: no new frame for ", "Capturing", null, null };
        private static readonly string[] trans22 = { "已启动", "Started", null, null };
        private static readonly string[] trans23 = { "=", "=", null, null };
        private static readonly string[] trans24 = { "immediate check ", "Global positioning on cartographing ({0}/{1})", null, null };
        private static readonly string[] trans25 = { "/", "Manual connect. score={0:0.00}, result:{1:0.00}", null, null };
        private static readonly string[] trans26 = { ")", "{0:0.00},{1:0.00}, iterations:{2}", null, null };
        private static readonly string[] trans27 = { "-", "Registration on cartographing, conf={0}, but position deviation too large, xy:{1:0.0},dth:{2:0.0}, filtered", null, null };
        private static readonly string[] trans28 = { "co-", "Started", null, null };

        /// <summary>
        /// StartsWith with a string argument is case-sensitive and culture-sensitive, so "EN-us"
        /// maps to 0, and a null str throws NullReferenceException. Example: "zh-CN" gives 3, and
        /// "de-DE" gives 0.
        /// </summary>
        public static void SetLocale(string str)
        {
            if (str.StartsWith("en")) locale_id = 1;
            else if (str.StartsWith("ja")) locale_id = 2;
            else if (str.StartsWith("zh")) locale_id = 3;
            else locale_id = 0;
        }

        /// <summary>
        /// Example: after SetLocale("zh-CN"), T1 finds trans1[3] null and returns trans1[0]. trans0
        /// is the only array with a non-null slot 3.
        /// </summary>
        private static string Pick(string[] trans) => trans[locale_id] ?? trans[0];

        /// <summary>
        /// Each Tn reads locale_id at call time and never returns null, since every array has a
        /// non-null slot 0.
        /// </summary>
        public static string T0() => Pick(trans0);
        public static string T1() => Pick(trans1);
        public static string T2() => Pick(trans2);
        public static string T3() => Pick(trans3);
        public static string T4() => Pick(trans4);
        public static string T5() => Pick(trans5);
        public static string T6() => Pick(trans6);
        public static string T7() => Pick(trans7);
        public static string T8() => Pick(trans8);
        public static string T9() => Pick(trans9);
        public static string T10() => Pick(trans10);
        public static string T11() => Pick(trans11);
        public static string T12() => Pick(trans12);
        public static string T13() => Pick(trans13);
        public static string T14() => Pick(trans14);
        public static string T15() => Pick(trans15);
        public static string T16() => Pick(trans16);
        public static string T17() => Pick(trans17);
        public static string T18() => Pick(trans18);
        public static string T19() => Pick(trans19);
        public static string T20() => Pick(trans20);
        public static string T21() => Pick(trans21);
        public static string T22() => Pick(trans22);
        public static string T23() => Pick(trans23);
        public static string T24() => Pick(trans24);
        public static string T25() => Pick(trans25);
        public static string T26() => Pick(trans26);
        public static string T27() => Pick(trans27);
        public static string T28() => Pick(trans28);
    }
}
