using System.Collections.Generic;
using System.Net;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// A commissioned node as its operational (CASE) session left it: where it answers, its
    /// endpoints, the session's secret and keys, and what it told about itself.
    /// </summary>
    public class OperationalDevice
    {
        public OperationalDevice(IPAddress ipAddress, ushort port, List<EndpointInfo> endpoints, ulong nodeId, ulong fabricId,
            byte[] sharedSecret, bool isResponder, byte[] i2rKey, byte[] r2iKey, byte[] attestationChallenge,
            byte[] peerPublicKey, byte[] attestationCertificate, DeviceGeneralInformation generalInformation)
        {
            IpAddress = ipAddress;
            Port = port;
            Endpoints = endpoints;
            NodeId = nodeId;
            FabricId = fabricId;
            SharedSecret = sharedSecret;
            IsResponder = isResponder;
            I2rKey = i2rKey;
            R2iKey = r2iKey;
            AttestationChallenge = attestationChallenge;
            PeerPublicKey = peerPublicKey;
            AttestationCertificate = attestationCertificate;
            GeneralInformation = generalInformation;
        }

        public IPAddress IpAddress { get; }
        public ushort Port { get; }
        public List<EndpointInfo> Endpoints { get; }
        public ulong NodeId { get; }
        public ulong FabricId { get; }
        public byte[] SharedSecret { get; }
        public bool IsResponder { get; }
        public byte[] I2rKey { get; }
        public byte[] R2iKey { get; }
        public byte[] AttestationChallenge { get; }
        public byte[] PeerPublicKey { get; }

        /// <summary>The DAC, DER-encoded.</summary>
        public byte[] AttestationCertificate { get; }
        public DeviceGeneralInformation GeneralInformation { get; }
    }
}
