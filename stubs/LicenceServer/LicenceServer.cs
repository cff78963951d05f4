// Stand-in for the cloud licence server that counts the Apple TV licences bought for a processor
// MAC, which can't be had. It always refuses (no count), so the page shows the licence state as
// unknown.
namespace midaLio
{
    internal static class LicenceServer
    {
        public static int? QueryLicenceCount(string processorMac) => null;
    }
}
