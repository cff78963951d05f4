using System.Net;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// Where a commissioned node answers on the operational network.
    /// </summary>
    public class OperationalNode
    {
        public IPAddress IpAddress { get; set; }

        public ushort Port { get; set; }

        /// <summary>The node's operational mDNS instance name.</summary>
        public string InstanceName { get; set; }

        public override string ToString() => $"{InstanceName} [{IpAddress}]:{Port}";
    }
}
