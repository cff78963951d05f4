// INTERIM: placeholder until the commissioning issue writes CommissionedDevice.
namespace Zenvatix.Matter.Core.Commissioning
{
    public class CommissionedDevice
    {
        // The members FabricManager reads and writes.
        public ulong NodeId { get; set; }
        public string FriendlyName { get; set; }
        public System.Net.IPAddress IpAddress { get; set; }
        public byte[] SharedSecret { get; set; }
        public byte[] ResumptionId { get; set; }
    }
}
