/*
 * The network kinds a device can use, with WiFi as 0 and Thread as 1.
 */
namespace Zenvatix.Matter.Core.Commissioning.DeviceInformation
{
    public enum CommunicationType
    {
        WiFi,
        Thread
    }
}
