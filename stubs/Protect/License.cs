// Stand-in for the outside licence library (not available here). It holds no keys and always
// refuses: no licence is ever loaded, and every gated method is blocked.
namespace CalvanexProtect
{
    public static class License
    {
        public static void LoadDeviceLicense(string license) =>
            throw new UnauthorizedAccessException("licence refused: no licence service is available");
    }
}

namespace LessokajiProtect
{
    /// <summary>Marks a method that runs only under a valid licence.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public class LicenseOrBlockAttribute : Attribute { }
}
