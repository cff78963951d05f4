using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.DeviceAttestation;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Commissioning.Identity;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// A device on this tool's fabric, as commissioning leaves it and as the devices file and the
    /// processor's config file keep it.
    /// </summary>
    public class CommissionedDevice
    {
        private OperationalDevice operationalDevice;

        public CommissionedDevice()
        {
        }

        /// <summary>A device that commissioning has just brought onto the fabric.</summary>
        public CommissionedDevice(DeviceGeneralInformation general, DeviceCertificates certificates, AttestationVerdict attestation,
            CaseResult caseResult, IPAddress ipAddress, List<EndpointInfo> endpoints)
        {
            Fill(general, caseResult.NodeId, ipAddress, endpoints, caseResult.SharedSecret);
            ResumptionId = caseResult.ResumptionId;
            Success = true;
        }

        public ulong NodeId { get; set; }

        /// <summary>The node's operational mDNS instance name: compressed fabric id, a dash, the node id.</summary>
        public string NodeMdnsIdentifier { get; set; }

        [JsonConverter(typeof(UshortConverter))]
        public ushort CrestronDeviceId { get; set; }

        public string FriendlyName { get; set; }

        /// <summary>The network the device is on (WiFi or Thread).</summary>
        public string CommunicationType { get; set; }

        [JsonIgnore]
        public IPAddress IpAddress { get; set; }

        [JsonProperty(nameof(IpAddress))]
        private string IpAddressText
        {
            get => IpAddress?.ToString();
            set => IpAddress = string.IsNullOrEmpty(value) ? null : IPAddress.Parse(value);
        }

        public ushort VendorId { get; set; }

        public ushort ProductId { get; set; }

        public List<EndpointInfo> EndpointClusters { get; set; } = new List<EndpointInfo>();

        /// <summary>The routers between this machine and the device.</summary>
        public List<string> JumpsRequired { get; set; }

        /// <summary>Whether the device was reported to the licence portal.</summary>
        public bool InfoReported { get; set; }

        /// <summary>The CASE session's shared secret, which identifies the device on resumption.</summary>
        public byte[] SharedSecret { get; set; }

        public byte[] ResumptionId { get; set; }

        /// <summary>Whether the commissioning run that made this device succeeded, and why not.</summary>
        public bool Success { get; set; }

        public string Error { get; set; }

        /// <summary>The node's operational session, which also gives the device its node id, address and endpoints.</summary>
        [JsonIgnore]
        public OperationalDevice OperationalDevice
        {
            get => operationalDevice;
            set
            {
                operationalDevice = value;
                Fill(value.GeneralInformation, value.NodeId, value.IpAddress, value.Endpoints, value.SharedSecret);
            }
        }

        private void Fill(DeviceGeneralInformation general, ulong nodeId, IPAddress ipAddress, List<EndpointInfo> endpoints, byte[] sharedSecret)
        {
            NodeId = nodeId;
            NodeMdnsIdentifier = OperationalIdentity.ExpectedInstanceName(nodeId);
            FriendlyName = general.ProductName;
            CommunicationType = general.CommunicationType.ToString();
            VendorId = general.VendorId;
            ProductId = general.ProductId;
            IpAddress = ipAddress;
            EndpointClusters = endpoints;
            SharedSecret = sharedSecret;
        }
    }
}
