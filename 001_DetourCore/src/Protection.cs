namespace DetourCore
{
    using System.Reflection;
    using CalvanexProtect;
    using DetourCore.Misc;
    using LessokajiProtect;

    public class Protection
    {
        public static void Validate(string license)
        {
            try { License.LoadDeviceLicense(license); } catch { }
        }

        /// <summary>
        /// The licence check at the entry of a method marked [LicenseOrBlock] (on itself, as the
        /// weaver marks it, not on the method it overrides, or on its class); throws
        /// UnauthorizedAccessException when the licence refuses it.
        /// </summary>
        public static void Gate(MethodBase method)
        {
            if (method == null) return;
            // The method's own attributes come first, then its declaring type's, including
            // inherited ones. A type-less method adds none. The first OnEntry that throws stops
            // the rest.
            foreach (var gate in method.GetCustomAttributes<LicenseOrBlockAttribute>(false)
                         .Concat(method.DeclaringType?.GetCustomAttributes<LicenseOrBlockAttribute>(true) ?? []))
                gate.OnEntry(method);
        }

        /// <summary>
        /// <see cref="Gate"/> with a refusal reported: its message goes to report (the status of
        /// who asked) and to the log; returns whether the method may run.
        /// </summary>
        public static bool Pass(MethodBase method, string who, Action<string> report, string tag = "")
        {
            // Only refusals are caught; any other exception from a gate reaches the caller.
            try
            {
                Gate(method);
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // report may be null, so only the log gets the message.
                report?.Invoke(ex.Message);
                Diagnosis.Critical($"{who}: {ex.Message}", tag);
                return false;
            }
        }
    }
}
