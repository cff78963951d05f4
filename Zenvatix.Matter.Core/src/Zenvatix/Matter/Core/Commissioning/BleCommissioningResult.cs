namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// A device that took this fabric's operational certificate over BLE: its node id on the fabric.
    /// </summary>
    public class BleCommissioningResult
    {
        public BleCommissioningResult(ulong nodeId, ulong fabricId)
        {
            NodeId = nodeId;
            FabricId = fabricId;
        }

        public ulong NodeId { get; }

        public ulong FabricId { get; }
    }
}
