/*
 * Runs the initiator side of a CASE handshake on a new exchange. It builds and sends Sigma1, reads
 * the Sigma2 reply against the stored Sigma1, builds Sigma3 from both, then acknowledges the
 * responder's status report and derives session keys. The fields _certificate, _exchange,
 * _exchangeId and _sigma1 to _sigma3 are set step by step inside CaseHandshake, and each later
 * step reads what the earlier ones stored. Every reply goes through CheckStatus, which throws
 * CaseEstablishmentException when there is no answer or the answer is a refusal.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Commissioning.Case.Messages;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Cryptography;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using System.Security.Cryptography;
using midaLio;

namespace Zenvatix.Matter.Core.Commissioning.Case
{
    /// <summary>
    /// One instance holds the state of a single handshake, and a second CaseHandshake call
    /// overwrites every field. Concurrent calls on the same instance would share these fields.
    /// </summary>
    internal class CaseManager
    {
        private NodeOperationalCertificate _certificate;
        private ushort _exchangeId;
        private Exchange _exchange;
        private Sigma1 _sigma1;

        /// <summary>
        /// Exclusive upper bound for Random.Next, so initiator session ids fall in 0..65499.
        /// </summary>
        private const int MAX_VALUE = 65500;

        private Sigma2 _sigma2;
        private Sigma3 _sigma3;

        // This is not configurable as we are the only Node
        private ulong _sourceNodeId = 0xCEB0A6612E730687;

        /// <summary>
        /// Called by orchestrating entity to initate the handshake.
        /// Creates Sigma 1 and sends to Responders politely and singularly.
        /// </summary>
        internal async Task<CaseResult> CaseHandshake(NodeOperationalCertificate certificate, ExchangeManager exchangeManager, IConnection connection)
        {
            // The exchange must exist before Sigma1 is built, because CreateSigma1 reads
            // _exchangeId and takes a message counter from _exchange.
            _certificate = certificate;
            _exchange = exchangeManager.CreateExchange(connection);
            _exchangeId = _exchange.ExchangeId;
            MessageFrame response = await SendSigma1();
            // Only a CaseSigma2 opcode passes here. A StatusResponse reply to Sigma1 fails the
            // opcode check and throws.
            CheckStatus(response, "Sigma1", OpCodes.CaseSigma2);

            if (_sigma1 == null) throw new ArgumentNullException(nameof(_sigma1));
            // Sigma2 is built from the raw response together with the stored Sigma1. SendSigma3
            // and CreateSessionKeys both depend on this object.
            _sigma2 = new Sigma2(response, _sigma1);

            // The Sigma2 frame's counter is passed on so that Sigma3's payload header acknowledges
            // it.
            MessageFrame successfulAckResponse = await SendSigma3(response.MessageCounter);
            CheckStatus(successfulAckResponse, "Sigma3", OpCodes.StatusResponse);

            // Session 0 matches the unsecured headers that CreateSigma1 and CreateSigma3 send.
            ushort sessionId = 0;

            // Acknowledges the responder's status report. BitConverter.ToUInt32 reads the first
            // four bytes of its counter in machine byte order.
            byte[] ackForSuccessfulAck = MessageBuilder.BuildAck(
                _exchange,
                sessionId,
                BitConverter.ToUInt32(successfulAckResponse.MessageCounter, 0),
                _sourceNodeId,
                0x00,
                null);

            if (_exchange == null) throw new ArgumentNullException(nameof(_exchange));
            _ = await _exchange.SendRequestAsync(
                ackForSuccessfulAck,
                Connection.Protocol.OpCodes.AckNoData);

            // Key derivation hashes all three Sigma messages, so it can only run after Sigma3 has
            // been created.
            EncryptionKeys encryptionKeys = CreateSessionKeys();

            if (_sigma2 == null) throw new ArgumentNullException(nameof(_sigma2));
            // Hex of the fabric bytes, a dash, then the node id padded to 16 hex digits. For
            // example, bytes {0x01,0xAB} and NodeId 0x2A give "01AB-000000000000002A".
            string fabricIdentifier = BitConverter.ToString(_sigma1.FabricIdentifier).Replace("-", "") + "-" +
                  _certificate.NodeId.ToString("X16");

            return new CaseResult(
                _sigma2.SharedSecret,
                _sigma2.ResumptionId,
                fabricIdentifier,
                _sigma2.ResponderSessionId,
                encryptionKeys,
                _certificate.NodeId);
        }

        /// <summary>
        /// Makes Sigma 1 and send to the Device.
        /// Wait for Sigma 2.
        /// </summary>
        private async Task<MessageFrame> SendSigma1()
        {
            // The out parameter stores Sigma1 in _sigma1, because the Sigma2 parse, Sigma3, the
            // fabric identifier and the key salt all read it later.
            byte[] sigma1Request = CreateSigma1(out _sigma1);
            _ = new MessageFrame(sigma1Request);

            if (_exchange == null) throw new ArgumentNullException(nameof(_exchange));
            // Either opcode is accepted as a reply; CheckStatus then rejects anything other than
            // Sigma2.
            return await _exchange.SendRequestAsync(
                sigma1Request,
                [OpCodes.CaseSigma2, OpCodes.StatusResponse]);
        }

        private ushort GenerateRandomUshort() => (ushort)new Random().Next(MAX_VALUE);

        private byte[] CreateSigma1(out Sigma1 sigma1)
        {
            ulong destinationNodeId = _certificate.NodeId;
            ushort initiatorSessionId = GenerateRandomUshort();

            sigma1 = new Sigma1(destinationNodeId, initiatorSessionId, null, null);

            var payloadHeader = new PayloadHeader(
                exchangeFlag: ExchangeFlags.I,
                protocolOpcode: OpCodes.CaseSigma1,
                exchangeId: _exchangeId,
                protocolId: 0x00, // Reserved
                ackedMessageCounter: 0x00000000, // Nothing being acked here, as it is not the Initiator
                securedExtensions: null);

            byte[] payloadHeaderBytes = payloadHeader.ToBytes();

            // Each message on the exchange takes the next counter from it, so Sigma1 and Sigma3
            // get successive values.
            uint messageCounter = _exchange.GetNextMessageCounter();

            var packetHeader = new PacketHeader(
                messageFlags: MessageFlags.S,
                sessionId: 0x0000,
                messageCounter: messageCounter,
                sourceNodeId: _sourceNodeId,
                destNodeId: 0,
                messageExtensions: null);

            byte[] packetHeaderBytes = packetHeader.ToBytes();

            // The frame is the packet header, then the payload header, then the Sigma1 TLV body,
            // in that order.
            return packetHeaderBytes
                .Concat(payloadHeaderBytes)
                .Concat(sigma1.TlvBytes)
                .ToArray();
        }

        private async Task<MessageFrame> SendSigma3(byte[] messageCounter)
        {
            byte[] sigma3Request = CreateSigma3(messageCounter, out _sigma3);
            _ = new MessageFrame(sigma3Request);

            if (_exchange == null) throw new ArgumentNullException(nameof(_exchange));
            return await _exchange.SendRequestAsync(
                sigma3Request,
                [OpCodes.StatusResponse]);
        }

        private byte[] CreateSigma3(byte[] ackedMessageCounter, out Sigma3 sigma3)
        {
            // Needs both _sigma1 and a parsed _sigma2, so it can only run after the Sigma2 reply
            // has been read.
            sigma3 = new Sigma3(_sigma1, _sigma2);

            // The raw value 3 is cast to ExchangeFlags, unlike the named flag used for Sigma1.
            byte flags = 3;

            uint ackCounter = BitConverter.ToUInt32(ackedMessageCounter, 0);

            var payloadHeader = new PayloadHeader(
                exchangeFlag: (ExchangeFlags)flags,
                protocolOpcode: OpCodes.CaseSigma3,
                exchangeId: _exchangeId,
                protocolId: 0x00, // Reserved
                ackedMessageCounter: ackCounter,
                securedExtensions: null);

            byte[] payloadHeaderBytes = payloadHeader.ToBytes();

            var packetHeader = new PacketHeader(
                messageFlags: MessageFlags.S,
                sessionId: 0x0000,
                messageCounter: _exchange.GetNextMessageCounter(),
                sourceNodeId: _sourceNodeId,
                destNodeId: 0,
                messageExtensions: null);

            byte[] packetHeaderBytes = packetHeader.ToBytes();

            return packetHeaderBytes
                .Concat(payloadHeaderBytes)
                .Concat(sigma3.GetTlvBytes())
                .ToArray();
        }

        /// <summary>
        /// The responder's answer must be the expected message or a status report of success; a
        /// refusal, or no answer, ends the handshake.
        /// </summary>
        private static void CheckStatus(MessageFrame frame, string step, OpCodes expected)
        {
            // A null frame means no reply arrived for this step.
            if (frame == null)
            {
                throw new CaseEstablishmentException($"CASE: the responder did not answer {step}.");
            }

            StatusReport statusReport = frame.Payload.StatusReport;
            // The frame passes only if its opcode matches and it either carries no status report
            // or reports Success with SessionEstablishmentSuccess. A Sigma2 frame without a report
            // passes, and so does a StatusResponse with those two codes; every other case throws
            // with the codes it saw.
            if (frame.Payload.ProtocolOpcode == (byte)expected && (statusReport == null ||
                (statusReport.GeneralCodeEnum == GeneralCode.Success && statusReport.ProtocolCode == (ushort)SecureChannelStatus.SessionEstablishmentSuccess)))
            {
                return;
            }

            throw new CaseEstablishmentException($"CASE refused by the responder at {step}: {statusReport?.GeneralCodeEnum}, {(SecureChannelStatus?)statusReport?.ProtocolCode}.");
        }

        private EncryptionKeys CreateSessionKeys()
        {
            if (_sigma1 == null) throw new Exception("_sigma1 is null");
            if (_sigma2 == null) throw new Exception("_sigma2 is null");
            if (_sigma3 == null) throw new Exception("_sigma3 is null");

            byte[] sigmaHash;

            using (SHA256 sha256 = SHA256.Create())
            {
                // SHA-256 over the Sigma1 TLV, the Sigma2 Msg2 bytes and the Sigma3 TLV, in that
                // order. Any change to that order or content changes every derived key.
                sigmaHash = sha256.ComputeHash(_sigma1.TlvBytes
                    .Concat(_sigma2.Msg2)
                    .Concat(_sigma3.GetTlvBytes())
                    .ToArray());
            }

            // The salt is the operational IPK followed by the 32-byte transcript hash.
            byte[] salt = _sigma1.OperationalIpk.Concat(sigmaHash).ToArray();
            // The Sigma2 shared secret is the input key, and the "SessionKeys" label selects this
            // derivation.
            return KeyDerivation.DeriveKeys(_sigma2.SharedSecret, salt, "SessionKeys");
        }
    }
}
