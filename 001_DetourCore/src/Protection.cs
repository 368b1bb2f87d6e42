namespace DetourCore
{
    using System.Reflection;
    using CalvanexProtect;
    using LessokajiProtect;

    public class Protection
    {
        public static void Validate(string license)
        {
            try { License.LoadDeviceLicense(license); } catch { }
        }

        /// <summary>
        /// The licence check at the entry of a method marked [LicenseOrBlock] (on itself or its
        /// class); throws UnauthorizedAccessException when the licence refuses it.
        /// </summary>
        public static void Gate(MethodBase method)
        {
            if (method == null) return;
            foreach (var gate in method.GetCustomAttributes<LicenseOrBlockAttribute>(true)
                         .Concat(method.DeclaringType?.GetCustomAttributes<LicenseOrBlockAttribute>(true) ?? []))
                gate.OnEntry(method);
        }
    }
}
