/*
 * Maps a locale string to a column index and serves fixed UI and log strings from four-column
 * arrays: column 0, then English, Japanese and a fourth column chosen for zh. SetLocale writes the
 * one static index that every T accessor reads, so it should be called before text is fetched;
 * until then the index is 0. Each accessor returns its array's entry at that index, or the column
 * 0 entry when that one is null. Every shown array has null in column 3, so a zh locale always
 * yields the column 0 text.
 */
using System;
using System.Text;

namespace DaltaRel
{
    /// <summary>
    /// All members are static and share locale_id, so a locale change affects every caller in the
    /// process at once.
    /// </summary>
    public class Names
    {
        /// <summary>
        /// Column index into every trans array: 0, 1 (en), 2 (ja) or 3 (zh); stays 0 until
        /// SetLocale assigns it.
        /// </summary>
        static int locale_id = 0;
        /// <summary>
        /// Tests prefixes in the order en, ja, zh and falls back to 0 for anything else: "en-US"
        /// gives 1, "ja-JP" gives 2, "fr-FR" gives 0. A null str throws NullReferenceException on
        /// StartsWith.
        /// </summary>
        public static void SetLocale(string str)
        {
            // StartsWith(string) is a culture-sensitive, case-sensitive comparison, so "EN-us"
            // doesn't match and resolves to 0.
            if (str.StartsWith("en"))
                locale_id = 1;
            else if (str.StartsWith("ja"))
                locale_id = 2;
            else if (str.StartsWith("zh"))
                locale_id = 3;
            else
                locale_id = 0;
        }

        /// <summary>
        /// Row layout shared by all arrays below: {column 0, English, Japanese, zh column}; a null
        /// cell defers to column 0 in the accessor.
        /// </summary>
        static string[] trans0 = new string[] { "Capture","Detour started", "デトアが開始されました", null };
		/// <summary>
		/// With locale_id 2 this returns the Japanese cell; with 3 the cell is null, so ?? returns
		/// the column 0 "Capture".
		/// </summary>
		public static string T0() => trans0[locale_id] ?? trans0[0];
		/// <summary>
		/// Nulls appear only in columns 1 to 3; column 0 is non-null in every shown array, so no
		/// accessor returns null.
		/// </summary>
		static string[] trans1 = new string[] { "启动完毕","Startup complete", null, null };
		/// <summary>
		/// The Japanese cell is null here, so after SetLocale("ja-JP") T1 returns the column 0 text
		/// instead.
		/// </summary>
		public static string T1() => trans1[locale_id] ?? trans1[0];
		static string[] trans2 = new string[] { "待启动","Wait for start", "起動待ち", null };
		public static string T2() => trans2[locale_id] ?? trans2[0];
		static string[] trans3 = new string[] { "Initializing GroundTex Map ","Initializing GroundTex Map ", null, null };
		public static string T3() => trans3[locale_id] ?? trans3[0];
		static string[] trans4 = new string[] { ", filename:",", filename:", null, null };
		public static string T4() => trans4[locale_id] ?? trans4[0];
		/// <summary>
		/// Column 1 is a composite format template with placeholders {0} to {11}; the accessor
		/// returns it unformatted, and formatting it with fewer than twelve arguments raises
		/// FormatException.
		/// </summary>
		static string[] trans5 = new string[] { "] GTex perform relocalization, compare to ", "[{0}] *Registration confidence {1}({2:0.0},{3:0.0},{4:0.0}), but the position deviation is too large, xy:{5:0.0}/{6:0.0},dth:{7:0.0}/{8:0.0}, s={9}/{10}, temporarily filtered, s{11}", null, null };
		public static string T5() => trans5[locale_id] ?? trans5[0];
		/// <summary>
		/// Placeholders differ between columns: column 1 has {0} to {8}, column 0 has none; which
		/// one is returned depends only on locale_id.
		/// </summary>
		static string[] trans6 = new string[] { " frames","[{0}] *Accepted registration with position deviation {1}({2:0.0},{3:0.0},{4:0.0}), xy:{5:0.0},dth:{6:0.0}(s={7}/{8})", null, null };
		public static string T6() => trans6[locale_id] ?? trans6[0];
		static string[] trans7 = new string[] { ",","Manual association, registration score: {0:0.00}, result: {1:0.00},{2:0.00},{3:0.00}", "手動関連付け、マッチングスコア:{0:0.00}、結果:{1:0.00},{2:0.00},{3:0.00}", null };
		public static string T7() => trans7[locale_id] ?? trans7[0];
		/// <summary>
		/// trans4, trans8, trans19 and trans27 hold identical values; each is its own array with
		/// its own accessor.
		/// </summary>
		static string[] trans8 = new string[] { ", filename:",", filename:", null, null };
		public static string T8() => trans8[locale_id] ?? trans8[0];
		static string[] trans9 = new string[] { "/","The submitted point cloud {0} has a large number of points compared to the map point cloud {1}, so it is not matched", "提出された点雲{0}とマップ点雲{1}の点の数が大きく異なるため、マッチングしません", null };
		public static string T9() => trans9[locale_id] ?? trans9[0];
		/// <summary>
		/// The English cell is null, so with locale_id 1 this returns the column 0 "s..." rather
		/// than English text.
		/// </summary>
		static string[] trans10 = new string[] { "s...",null, "未起動", null };
		public static string T10() => trans10[locale_id] ?? trans10[0];
		static string[] trans11 = new string[] { "-","Reflex registration confidence {0}, but the position deviation is too large (ls={1} vs {2}), xy:{3:0.0}/{4:0.0},dth:{5:0.0}/{6:0.0}, filtered", "反光板マッチング信度{0}、位置偏差が大きいため（ls={1} vs {2})、xy:{3:0.0}/{4:0.0},dth:{5:0.0}/{6:0.0}、マッチングしません", null };
		public static string T11() => trans11[locale_id] ?? trans11[0];
		static string[] trans12 = new string[] { ", F","Reflex registration confidence {0}, but the position is in an invalid area (see the marked light blue position), xy:{1:0.0},dth:{2:0.0}, filtered", "反光板マッチング信度{0}、位置が無効な領域にあるため（見つかった浅青色の位置）、xy:{1:0.0},dth:{2:0.0}、マッチングしません", null };
		public static string T12() => trans12[locale_id] ?? trans12[0];
		static string[] trans13 = new string[] { "，但位置处于无效区域（见标记的浅蓝位置），xy:","Registration confidence {0}, but the position is in an invalid area (see the marked light blue position), xy:{1:0.0},dth:{2:0.0}, filtered", "マッチング信度{0}、位置が無効な領域にあるため（見つかった浅青色の位置）、xy:{1:0.0},dth:{2:0.0}、マッチングしません", null };
		public static string T13() => trans13[locale_id] ?? trans13[0];
		/// <summary>
		/// Columns 1 and 2 take two placeholders {0} and {1}; column 0 takes none.
		/// </summary>
		static string[] trans14 = new string[] { ",na","Global positioning during mapping:({0}/{1})", "マッピング時のグローバルポジショニング:({0}/{1})", null };
		public static string T14() => trans14[locale_id] ?? trans14[0];
		static string[] trans15 = new string[] { " reflex","Manual association, registration score: {0:0.00}, result: {1:0.00},{2:0.00},{3:0.00}", "手動関連付け、マッチングスコア:{0:0.00}、結果:{1:0.00},{2:0.00},{3:0.00}", null };
		public static string T15() => trans15[locale_id] ?? trans15[0];
		static string[] trans16 = new string[] { "R(","Mapping registration, score={0}, but the position is unreasonable, xy:{1:0.0},dth:{2:0.0}, filtered", "マッピング時のマッチング、スコア={0}、位置が不合理なため、xy:{1:0.0},dth:{2:0.0}、マッチングしません", null };
		public static string T16() => trans16[locale_id] ?? trans16[0];
		/// <summary>
		/// Same four values as trans2 but a separate array, so T17 and T2 return equal strings for
		/// every locale.
		/// </summary>
		static string[] trans17 = new string[] { "待启动","Wait for start", "起動待ち", null };
		public static string T17() => trans17[locale_id] ?? trans17[0];
		static string[] trans18 = new string[] { "无需启动","No need to start", null, null };
		public static string T18() => trans18[locale_id] ?? trans18[0];
		static string[] trans19 = new string[] { ", filename:",", filename:", null, null };
		public static string T19() => trans19[locale_id] ?? trans19[0];
		static string[] trans20 = new string[] { "外部定位无需启动","External positioning needs no start", null, null };
		public static string T20() => trans20[locale_id] ?? trans20[0];
		static string[] trans21 = new string[] { " on camera ","Started", "開始", null };
		public static string T21() => trans21[locale_id] ?? trans21[0];
		static string[] trans22 = new string[] { "wait cam","wait cam", null, null };
		public static string T22() => trans22[locale_id] ?? trans22[0];
		/// <summary>
		/// Column 1 takes one placeholder {0} for a millisecond count, filled in by the caller's
		/// formatting.
		/// </summary>
		static string[] trans23 = new string[] { "silent=","No new camera frame {0}ms", null, null };
		public static string T23() => trans23[locale_id] ?? trans23[0];
		static string[] trans24 = new string[] { "ms, gpu_fault=","Detector fault, waiting for restart", null, null };
		public static string T24() => trans24[locale_id] ?? trans24[0];
		static string[] trans25 = new string[] { "TL-","disabled", null, null };
		public static string T25() => trans25[locale_id] ?? trans25[0];
		static string[] trans26 = new string[] { "检测器故障，等待重启","detect", null, null };
		public static string T26() => trans26[locale_id] ?? trans26[0];
		static string[] trans27 = new string[] { ", filename:",", filename:", null, null };
		public static string T27() => trans27[locale_id] ?? trans27[0];
		/// <summary>
		/// Same content as trans59; trans29 likewise matches trans60.
		/// </summary>
		static string[] trans28 = new string[] { "当前正在捕捉","Capturing", "現在捕捉中", null };
		public static string T28() => trans28[locale_id] ?? trans28[0];
		static string[] trans29 = new string[] { "初始化捕捉","Initializing capture", "初期化捕捉", null };
		public static string T29() => trans29[locale_id] ?? trans29[0];
		static string[] trans30 = new string[] { "Camera","Camera", null, null };
		public static string T30() => trans30[locale_id] ?? trans30[0];
		/// <summary>
		/// The English cell is null, so with the en locale T31 falls back to column 0.
		/// </summary>
		static string[] trans31 = new string[] { " start capturing",null, "捕捉開始", null };
		public static string T31() => trans31[locale_id] ?? trans31[0];
		static string[] trans32 = new string[] { "CAMERA_WAIT_TRAP","Capture initialized", "初期化捕捉完了", null };
		public static string T32() => trans32[locale_id] ?? trans32[0];
		/// <summary>
		/// Only columns 0 and 1 are set; ja and zh both resolve to column 0.
		/// </summary>
		static string[] trans33 = new string[] { "; waited at least 5s; sharedBytes=","DC-", null, null };
		public static string T33() => trans33[locale_id] ?? trans33[0];
		static string[] trans34 = new string[] { "; rejectedSignalledHeader=","DC-", null, null };
		public static string T34() => trans34[locale_id] ?? trans34[0];
		static string[] trans35 = new string[] { " camera header ready: ","DC-", null, null };
		public static string T35() => trans35[locale_id] ?? trans35[0];
		static string[] trans36 = new string[] { "x","[{0}] Camera ?: Abandoned mutex reading {1} on {2}-th frame.", null, null };
		public static string T36() => trans36[locale_id] ?? trans36[0];
		static string[] trans37 = new string[] { ", imageBytes=","DC-", null, null };
		public static string T37() => trans37[locale_id] ?? trans37[0];
		static string[] trans38 = new string[] { ", sharedBytes=","DC-", null, null };
		public static string T38() => trans38[locale_id] ?? trans38[0];
		static string[] trans39 = new string[] { "; camera=","DC-", null, null };
		public static string T39() => trans39[locale_id] ?? trans39[0];
		static string[] trans40 = new string[] { "x","DC-", null, null };
		public static string T40() => trans40[locale_id] ?? trans40[0];
		static string[] trans41 = new string[] { "未开始捕获","Capture not started", "未開始捕捉", null };
		public static string T41() => trans41[locale_id] ?? trans41[0];
		/// <summary>
		/// trans42 and trans43 are identical; under ja or zh both fall back to column 0.
		/// </summary>
		static string[] trans42 = new string[] { "internal","internal", null, null };
		public static string T42() => trans42[locale_id] ?? trans42[0];
		static string[] trans43 = new string[] { "internal","internal", null, null };
		public static string T43() => trans43[locale_id] ?? trans43[0];
		static string[] trans44 = new string[] { "未开始捕获","Capture not started", "未開始捕捉", null };
		public static string T44() => trans44[locale_id] ?? trans44[0];
		/// <summary>
		/// Same values as trans41, trans44 and trans61; each accessor returns equal text.
		/// </summary>
		static string[] trans45 = new string[] { "未开始捕获","Capture not started", "未開始捕捉", null };
		public static string T45() => trans45[locale_id] ?? trans45[0];
		static string[] trans46 = new string[] { "初始化捕捉完毕","Capture initialized", "初期化捕捉完了", null };
		public static string T46() => trans46[locale_id] ?? trans46[0];
		static string[] trans47 = new string[] { "Neither Translation nor rotation!","Neither Translation nor rotation!", null, null };
		public static string T47() => trans47[locale_id] ?? trans47[0];
		static string[] trans48 = new string[] { "I","I", null, null };
		public static string T48() => trans48[locale_id] ?? trans48[0];
		static string[] trans49 = new string[] { "已解析类型","Parsed Type", null, null };
		public static string T49() => trans49[locale_id] ?? trans49[0];
		static string[] trans50 = new string[] { "类轮编里程计","Class Wheel Encoder Odometry", null, null };
		public static string T50() => trans50[locale_id] ?? trans50[0];
		static string[] trans51 = new string[] { "IMU类","IMU Class", null, null };
		public static string T51() => trans51[locale_id] ?? trans51[0];
		static string[] trans52 = new string[] { "未知类型","Unknown Type", null, null };
		public static string T52() => trans52[locale_id] ?? trans52[0];
		static string[] trans53 = new string[] { "2D绝对位姿","Unknown Type", null, null };
		public static string T53() => trans53[locale_id] ?? trans53[0];
		static string[] trans54 = new string[] { " && time?","dangle", null, null };
		public static string T54() => trans54[locale_id] ?? trans54[0];
		static string[] trans55 = new string[] { " is not a "," is not a ", "は存在しません", null };
		public static string T55() => trans55[locale_id] ?? trans55[0];
		/// <summary>
		/// Columns 1 and 2 contain {0} while column 0 does not, so the placeholder is present only
		/// when locale_id is 1 or 2.
		/// </summary>
		static string[] trans56 = new string[] { "comp","comp{0}", "comp{0}", null };
		public static string T56() => trans56[locale_id] ?? trans56[0];
		static string[] trans57 = new string[] { " generated deserializer","Generate deserializer", "生成逆シリアライザー", null };
		public static string T57() => trans57[locale_id] ?? trans57[0];
		static string[] trans58 = new string[] { "输入另一雷达名称","Input another lidar name", "別のレーダーの名前を入力", null };
		public static string T58() => trans58[locale_id] ?? trans58[0];
		static string[] trans59 = new string[] { "当前正在捕捉","Capturing", "現在捕捉中", null };
		public static string T59() => trans59[locale_id] ?? trans59[0];
		static string[] trans60 = new string[] { "初始化捕捉","Initializing capture", "初期化捕捉", null };
		public static string T60() => trans60[locale_id] ?? trans60[0];
		static string[] trans61 = new string[] { "未开始捕获","Capture not started", "未開始捕捉", null };
		public static string T61() => trans61[locale_id] ?? trans61[0];
		/// <summary>
		/// Final entry; arrays run from trans0 to trans64 with matching accessors T0 to T64, each
		/// indexed by the same locale_id.
		/// </summary>
		static string[] trans62 = new string[] { "ground","ground", null, null };
		public static string T62() => trans62[locale_id] ?? trans62[0];
		/// <summary>
		/// Same English and Japanese cells as trans21 and trans64, which differ only in column 0.
		/// </summary>
		static string[] trans63 = new string[] { "已启动","Started", "開始", null };
		public static string T63() => trans63[locale_id] ?? trans63[0];
		static string[] trans64 = new string[] { " on lidar ","Started", "開始", null };
		public static string T64() => trans64[locale_id] ?? trans64[0];
    }
}
