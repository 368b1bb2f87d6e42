/*
 * Caches three MethodBase reflection handles in static readonly fields, resolved once by the
 * static constructor before the class is first used.
 */
using System;
using System.Reflection;
namespace OnMethodBoundaryAspectCompile {
	public static class MethodInfos {
		public static readonly MethodBase _methodInfo_2B2329885830681B9D1808512D058B940EC964E6F1BBE49205450F84DA8B2931;
		public static readonly MethodBase _methodInfo_C95252F242B8BF5C0C5E21C67CD2CBAEBE5EBF42B652FC544F8DDA8139EF01BA;
		public static readonly MethodBase _methodInfo_C293F62B99BE37BEB4451C69B3BA2C0C6DD55D211557D823E6776A6DBBBD3F9E;
		/// <summary>
		/// GetMethod matches by name and exact parameter types and returns null on no match, so a
		/// field can be null.
		/// </summary>
		static MethodInfos() {
			// MakeByRefType matches a ref or out bool parameter; an empty Type[] in the next two
			// lines selects a parameterless overload.
			_methodInfo_2B2329885830681B9D1808512D058B940EC964E6F1BBE49205450F84DA8B2931 = (MethodBase)typeof(DetourCore.CartLocation).GetMethod("ConstructRet", new Type[] {typeof(DetourCore.CartLocation), typeof(string), typeof(bool).MakeByRefType()});
			_methodInfo_C95252F242B8BF5C0C5E21C67CD2CBAEBE5EBF42B652FC544F8DDA8139EF01BA = (MethodBase)typeof(DetourCore.CartDefinition.Lidar.Lidar2D).GetMethod("capture", new Type[] {});
			_methodInfo_C293F62B99BE37BEB4451C69B3BA2C0C6DD55D211557D823E6776A6DBBBD3F9E = (MethodBase)typeof(DetourCore.Algorithms.GroundTexVO).GetMethod("Start", new Type[] {});
		}
	}
}
