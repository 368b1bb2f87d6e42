/*
 * Caches reflection handles for selected methods of DetourDance types in static readonly fields,
 * looked up once when the class is first initialized. Each lookup asks for an overload with an
 * empty parameter list. GetMethod returns null when nothing matches the name, parameters and
 * binding flags, so a field can hold null.
 */
using System;
using System.Reflection;

namespace OnMethodBoundaryAspectCompile
{
    public static class MethodInfos
    {
        /// <summary>
        /// The GetMethod(string, Type[]) overload finds only public methods, static or instance.
        /// </summary>
        public static readonly MethodBase _methodInfo_286FEE327836DE58B2A2F6EC48CA72D02B2C166F7646D0D466E6A99BEA3D1F62 = (MethodBase)typeof(DetourDance.AggregateLidar).GetMethod("ReadLidar", new Type[] { });
        public static readonly MethodBase _methodInfo_6684FC11F8C63746427A75AB1AE499F7C5FD57028D8D92AEF49E00DEA8819BAE = (MethodBase)typeof(DetourDance.DeepPlanar3DLidar).GetMethod("ReadLidar", new Type[] { });
        public static readonly MethodBase _methodInfo_993C892E6D7EFF8E7A4030AF1F3C6F1AD2370A8CEF8E75E78EBE8A2AB8B1041A = (MethodBase)typeof(DetourDance.Lidar3D).GetMethod("capture", new Type[] { });
        public static readonly MethodBase _methodInfo_7DBA84A7BCACFB4323C86A8BAF803FE8ABF1107978DB2A675C0CB1883C04A198 = (MethodBase)typeof(DetourDance.Lidar3D).GetMethod("StartRecording", new Type[] { });
        public static readonly MethodBase _methodInfo_7DBACD392343854FE2D4B7DE33EC36181E8E1584ED0BF1BEB51A84472B1457E6 = (MethodBase)typeof(DetourDance.ProjectedStatic3DLidar).GetMethod("ReadLidar", new Type[] { });
        public static readonly MethodBase _methodInfo_483BEFF46C3E1ABA0A86B3FB0722A3AC825198A38CC9383D0EA686A33D29355B = (MethodBase)typeof(DetourDance.PlanarRotary3DLidar).GetMethod("ReadLidar", new Type[] { });
        /// <summary>
        /// This lookup passes Instance and NonPublic flags, so it finds a non-public instance
        /// CreateInstance and never a public or static one.
        /// </summary>
        public static readonly MethodBase _methodInfo_72685B9A23C931245D5A5347530CDDF007764B702E9E9D1BD6F35F885748F846 = (MethodBase)typeof(DetourDance.Lidar3DSLAM.Lidar3DOdometrySettings).GetMethod("CreateInstance", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { }, null);
    }
}
