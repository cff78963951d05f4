// Stand-in for the offline Apple TV licence key check (LicenceValidator.Validate), which the app
// calls and no part holds. It is a licence check: it refuses every key.
namespace midaLio
{
    internal static class LicenceValidator
    {
        public static bool Validate(string product, string secret, string processorMac, string appleTvName, string key) => false;
    }
}
