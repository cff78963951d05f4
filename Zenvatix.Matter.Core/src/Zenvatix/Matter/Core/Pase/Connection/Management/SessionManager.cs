using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using midaLio;
using Zenvatix.Matter.Core.Commissioning.Case;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Commissioning.Pase.Messages;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Cryptography;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Pase.Connection.Management
{
    /// <summary>
    /// Opens the secure sessions with a device: PASE from its passcode while it is commissioned, CASE
    /// with its node operational certificate afterwards. Keeps each session with its connection
    /// until it is released.
    /// </summary>
    public static class SessionManager
    {
        private static readonly ConcurrentDictionary<int, (IConnection Connection, AResult Session)> Sessions = new();
        private static int _lastSessionIndex;

        /// <summary>
        /// PBKDFParamRequest/Response, Pake1/2/3 and the device's status report, unsecured on one
        /// exchange; the session keys come from SPAKE2+ on the passcode. Throws when the device
        /// refuses, with its status.
        /// </summary>
        public static async Task<PaseResult> EstablishPaseSessionAsync(ExchangeManager exchangeManager, IConnection connection, IPAddress address, ushort port, string passcode)
        {
            Logger.Info(nameof(SessionManager), nameof(EstablishPaseSessionAsync), "Opening a PASE session with {0}:{1}", address, port);
            Exchange exchange = exchangeManager.CreateExchange(connection);
            // The initiator's unsecured messages carry an ephemeral node id.
            ulong ephemeralNodeId = (ulong)Random.Shared.NextInt64(1, long.MaxValue);

            var request = new PbkdfParamReq((ushort)Random.Shared.Next(1, ushort.MaxValue));
            MessageFrame frame = await SendAsync(exchange, ephemeralNodeId, OpCodes.PbkdfParamRequest, request.GetTlvBytes(), null, OpCodes.PbkdfParamResponse, "PBKDFParamRequest");
            var response = new PbkdfParamResp(frame.Payload.PayloadBytes);

            var spake2Plus = new Spake2Plus();
            byte[] pA = spake2Plus.PakeValueEncodedInitiator(uint.Parse(passcode), response.Iterations, response.Salt);
            frame = await SendAsync(exchange, ephemeralNodeId, OpCodes.PasePake1, new Pake1(pA).GetTlvBytes(), frame, OpCodes.PasePake2, "Pake1");
            var pake2 = new Pake2(frame.Payload.PayloadBytes);

            byte[] tt = spake2Plus.CreateTT(request, response, pA, pake2.PB);
            (byte[] ke, byte[] cA, byte[] cB) = spake2Plus.ComputeSecretAndVerifiers(tt, pA, pake2.PB);
            if (!spake2Plus.ValidateCbValue(pake2, cB))
            {
                // A wrong passcode, or a device that doesn't hold it: PASE ends here, before Pake3.
                throw new Exception("PASE refused at Pake2: the device's confirmation cB does not match the passcode.");
            }

            frame = await SendAsync(exchange, ephemeralNodeId, OpCodes.PasePake3, new Pake3(cA).GetTlvBytes(), frame, OpCodes.StatusResponse, "Pake3");
            await exchange.SendRequestAsync(MessageBuilder.BuildAck(exchange, 0, BitConverter.ToUInt32(frame.MessageCounter, 0), ephemeralNodeId, 0, null), OpCodes.AckNoData);

            var result = new PaseResult(response.ResponderSessionId, KeyDerivation.DeriveKeys(ke, Array.Empty<byte>(), "SessionKeys"));
            Register(connection, result);
            return result;
        }

        /// <summary>
        /// Sigma1, Sigma2 and Sigma3 with the node whose certificate is given, this tool taking part
        /// with its own node certificate (CaseManager).
        /// </summary>
        public static async Task<CaseResult> EstablishCaseSessionAsync(ExchangeManager exchangeManager, IConnection connection, IPAddress address, ushort port, NodeOperationalCertificate certificate)
        {
            Logger.Info(nameof(SessionManager), nameof(EstablishCaseSessionAsync), "Opening a CASE session with node {0:X16} at {1}:{2}", certificate.NodeId, address, port);
            CaseResult result = await new CaseManager().CaseHandshake(certificate, exchangeManager, connection);
            result.SessionIndex = Register(connection, result);
            return result;
        }

        public static void ReleaseSession(int sessionIndex)
        {
            Sessions.TryRemove(sessionIndex, out _);
        }

        /// <summary>Forgets every session on the connection.</summary>
        public static void ReleaseConnection(IConnection connection)
        {
            foreach (var entry in Sessions.Where(entry => entry.Value.Connection == connection))
            {
                Sessions.TryRemove(entry.Key, out _);
            }
        }

        private static int Register(IConnection connection, AResult session)
        {
            int index = System.Threading.Interlocked.Increment(ref _lastSessionIndex);
            Sessions[index] = (connection, session);
            return index;
        }

        /// <summary>
        /// Sends one unsecured PASE message, acknowledging the last one received, and gives the
        /// answer. A status report other than success ends the handshake.
        /// </summary>
        private static async Task<MessageFrame> SendAsync(Exchange exchange, ulong sourceNodeId, OpCodes opCode, byte[] payload, MessageFrame received, OpCodes expected, string step)
        {
            var payloadHeader = new PayloadHeader(
                received == null ? ExchangeFlags.I : ExchangeFlags.I | ExchangeFlags.A,
                opCode,
                exchange.ExchangeId,
                0,
                received == null ? 0 : BitConverter.ToUInt32(received.MessageCounter, 0));
            var packetHeader = new PacketHeader(MessageFlags.S, 0, exchange.GetNextMessageCounter(), sourceNodeId: sourceNodeId);

            MessageFrame answer = await exchange.SendRequestAsync([.. packetHeader.ToBytes(), .. payloadHeader.ToBytes(), .. payload], expected, OpCodes.StatusResponse);
            if (answer == null)
            {
                throw new TimeoutException($"PASE: the device did not answer {step}.");
            }

            StatusReport status = answer.Payload.StatusReport;
            if (status != null && (status.GeneralCodeEnum != GeneralCode.Success || status.ProtocolCode != (ushort)SecureChannelStatus.SessionEstablishmentSuccess))
            {
                throw new Exception($"PASE refused by the device at {step}: {status.GeneralCodeEnum}, {(SecureChannelStatus)status.ProtocolCode}.");
            }
            return answer;
        }
    }
}
