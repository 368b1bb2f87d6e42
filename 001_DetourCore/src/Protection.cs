namespace DetourCore
{
    using CalvanexProtect;

    public class Protection
    {
        public static void Validate(string license)
        {
            try { License.LoadDeviceLicense(license); } catch { }
        }
    }
}
