/*
 * Reads a commissionee's general details over an established PASE session, then sends a command to
 * it. DeviceGeneralInformationRetriever runs one attribute read per value, in a fixed order, and
 * stores the results in the public properties. It then invokes a GeneralCommissioning command on a
 * new exchange, acknowledges the reply and checks the returned status. The order matters:
 * GetServersList sets CommunicationType, and StartAttestationTimer sends the PerStepTime that
 * GetTimeConstraints must read first. Any failure along the way surfaces as a plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.DeviceInformation
{
    public class DeviceGeneralInformation
    {
        private readonly PaseResult _paseResult;
        private readonly ExchangeManager _exchangeManager;
        private readonly IConnection _connection;

        /// <summary>
        /// Taken from the PASE responder session id; it is used only as the session id of the
        /// acknowledgement in StartAttestationTimer.
        /// </summary>
        private readonly ushort _sessionId;
        /// <summary>
        /// Every read in this class passes this 0 as its target argument.
        /// </summary>
        private const int ROOT_NODE_ID = 0;

        public uint SupportedFabrics { get; private set; }
        public uint CommissionedFabrics { get; private set; }
        /// <summary>
        /// Both lists start empty, so ToString and Contains work before any read. The reads only
        /// append, so running the retriever twice duplicates entries.
        /// </summary>
        public List<int> PartsList { get; private set; } = new List<int>();
        public List<int> ServersList { get; private set; } = new List<int>();
        public CommunicationType CommunicationType { get; private set; }
        public ushort VendorId { get; private set; }
        public ushort ProductId { get; private set; }
        public string ProductName { get; private set; }
        public string UniqueId { get; private set; }
        public bool SupportsConcurrent { get; private set; }
        public ushort PerStepTime { get; private set; }
        public ushort CommissionWindowTime { get; private set; }

        public DeviceGeneralInformation(PaseResult paseResult, ExchangeManager exchangeManager, IConnection connection)
        {
            _paseResult = paseResult;
            _exchangeManager = exchangeManager;
            _connection = connection;
            _sessionId = paseResult.ResponderSessionId;
        }

        /// <summary>
        /// The steps run one at a time, and the first failure stops the rest. Properties set before
        /// that failure keep their values.
        /// </summary>
        public async Task DeviceGeneralInformationRetriever()
        {
            try
            {
                await GetSupportedFabrics();
                await GetCommissionedFabrics();
                await GetPartsList();
                await GetServersList();
                await GetVendorId();
                await GetProductId();
                await GetProductName();
                await GetUniqueId();
                await GetSupportsConcurrent();
                await GetTimeConstraints();
                await StartAttestationTimer();
            }
            catch (Exception ex)
            {
                // The original exception survives only as text in the message; it is not attached
                // as InnerException, so its type is lost to callers.
                throw new Exception($"Failed to get General Device Information: {ex}");
            }
        }

        private async Task GetSupportedFabrics()
        {
            var cluster = Cluster.OperationalCredentials;
            // Attribute 2 of OperationalCredentials is converted as an unsigned integer.
            byte attributeId = 2;

            var response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            SupportedFabrics = TlvConverter.ConvertToUint(response.Data);
            return;
        }

        private async Task GetCommissionedFabrics()
        {
            var cluster = Cluster.OperationalCredentials;
            byte attributeId = 3;

            var response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            CommissionedFabrics = TlvConverter.ConvertToUint(response.Data);
            return;
        }

        private async Task GetPartsList()
        {
            var cluster = Cluster.Descriptor;
            byte attributeId = 3;

            var response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            // An "as" cast gives null if the data is not a container, which then throws on
            // Children. The foreach also throws if any child is not a TlvUnsignedInteger.
            var container = response.Data as ATlvContainer;
            foreach (TlvUnsignedInteger tlv in container.Children)
            {
                // Each unsigned value is narrowed to int before it is stored.
                PartsList.Add((int)tlv.Value);
            }
        }

        private async Task GetServersList()
        {
            var cluster = Cluster.Descriptor;
            byte attributeId = 1;

            var response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            var container = response.Data as ATlvContainer;
            foreach (TlvUnsignedInteger tlv in container.Children)
            {
                ServersList.Add((int)tlv.Value);
            }

            // Must run after the list is filled, because the communication type is derived from
            // its contents.
            CheckCommunicationType();
        }

        private async Task GetVendorId()
        {
            var cluster = Cluster.BasicInformation;
            byte attributeId = 2;

            var response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            VendorId = TlvConverter.ConvertToUshort(response.Data);
            return;
        }

        private async Task GetProductId()
        {
            var cluster = Cluster.BasicInformation;
            byte attributeId = 4;

            var response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            ProductId = TlvConverter.ConvertToUshort(response.Data);
            return;
        }

        private async Task GetProductName()
        {
            var cluster = Cluster.BasicInformation;
            byte attributeId = 3;

            var response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            ProductName = TlvConverter.ConvertToString(response.Data);
            return;
        }

        private async Task GetUniqueId()
        {
            // This retrieves the Unique ID. If the response is a status code, UniqueId gets set to NOTSUPPORTED.
            var cluster = Cluster.BasicInformation;
            // Any response data other than an unsigned integer is converted as a string.
            byte attributeId = 18;

            ReportDataMessage response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            UniqueId = response.Data is TlvUnsignedInteger ? "NOTSUPPORTED" : TlvConverter.ConvertToString(response.Data);
        }

        private async Task GetSupportsConcurrent()
        {
            var cluster = Cluster.GeneralCommissioning;
            byte attributeId = 4;

            var response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            // A failed conversion throws here and is wrapped by the retriever.
            SupportsConcurrent = TlvConverter.ConvertToBool(response.Data);
            return;
        }

        private async Task GetTimeConstraints()
        {
            var cluster = Cluster.GeneralCommissioning;
            byte attributeId = 1;

            var response = await MessageSender.SendStandardReadRequestAsync(
                    _paseResult,
                    _exchangeManager,
                    _connection,
                    ROOT_NODE_ID,
                    cluster,
                    attributeId,
                    false);

            // Expects a container with context tags 0 and 1. For example, {0: 60, 1: 900} gives
            // PerStepTime 60 and CommissionWindowTime 900.
            var tlvElement = response.Data as ATlvContainer;
            PerStepTime = TlvConverter.ConvertToUshort(tlvElement.GetTlvElement(tag: 0));
            CommissionWindowTime = TlvConverter.ConvertToUshort(tlvElement.GetTlvElement(tag: 1));
            return;
        }

        private async Task StartAttestationTimer()
        {
            // The command gets its own exchange, separate from the ones the reads use.
            var exchange = _exchangeManager.CreateExchange(_connection);

            // The command fields sit in a structure with context tag 1: tag 0 carries PerStepTime
            // and tag 1 carries the value 1.
            TlvStructure invokeTlv = new TlvStructure(
            tag: new TlvTag(TagControl.ContextSpecific, 1))
            {
                Children =
                {
                    new TlvUnsignedInteger(
                        value: PerStepTime,
                        tag: new TlvTag(TagControl.ContextSpecific, 0)),
                    new TlvUnsignedInteger(
                        value: 1,
                        tag: new TlvTag(TagControl.ContextSpecific, 1)),
                }
            };

            // Command id 0 is sent on the GeneralCommissioning cluster, encrypted using the PASE
            // result.
            byte[] invokeRequest = MessageBuilder.BuildInvokeRequest(
                _paseResult,
                exchange,
                Cluster.GeneralCommissioning,
                commandId: 0,
                tlvBytes: invokeTlv); // Attestation Timer Start Command

            // An empty list of expected opcodes is passed with this request.
            MessageFrame response = await exchange.SendRequestAsync(
                invokeRequest,
                []);

            // Acknowledges the command reply by its message counter, encrypted with I2rKey and
            // with both node ids set to 0.
            byte[] successAckResponse = MessageBuilder.BuildAck(
                exchange: exchange,
                sessionId: _sessionId,
                ackedMessageCounter: BitConverter.ToUInt32(response.MessageCounter, 0),
                sourceNodeId: 0x00,
                destinationNodeId: 0x00,
                encryptionKey: _paseResult.EncryptionKeys.I2rKey);

            _ = await exchange.SendRequestAsync(
                successAckResponse,
                Connection.Protocol.OpCodes.AckNoData);

            // The reply frame is parsed with R2iKey and secure-session cryptography, with no
            // further response expected.
            var testData = new InvokeRequestResponse(
                    response,
                    _paseResult.EncryptionKeys.R2iKey,
                    useSecureSessionForCryptography: true,
                    responseExpected: false,
                    sourceNodeId: 0);

            // A status of 0 passes, and any other value throws.
            var status = TlvConverter.ConvertToUint(testData.GetResponseValue());
            if (status != 0)
            {
                throw new Exception("Failed to Start Attestation Timer");
            }
        }

        private void CheckCommunicationType()
        {
            if (ServersList == null)
                return;

            // If the server list contains 53 the type is Thread. Any other list, including an
            // empty one, gives WiFi.
            if (ServersList.Contains(53))
            {
                CommunicationType = CommunicationType.Thread;
            }
            else
            {
                CommunicationType = CommunicationType.WiFi;
            }
        }

        /// <summary>
        /// Prints one "Name: value" line per property, with the lists joined by commas.
        /// </summary>
        public override string ToString()
        {
            return
                $"SupportedFabrics: {SupportedFabrics}\n" +
                $"CommissionedFabrics: {CommissionedFabrics}\n" +
                $"PartsList: {(PartsList != null ? string.Join(", ", PartsList) : "null")}\n" +
                $"ServersList: {(ServersList != null ? string.Join(", ", ServersList) : "null")}\n" +
                $"VendorId: {VendorId}\n" +
                $"ProductId: {ProductId}\n" +
                $"ProductName: {ProductName}\n" +
                $"UniqueId: {UniqueId}\n" +
                $"SupportsConcurrent: {SupportsConcurrent}\n" +
                $"PerStepTime: {PerStepTime}\n" +
                $"CommissionWindowTime: {CommissionWindowTime}";
        }
    }
}
