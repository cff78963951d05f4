/*
 * Performs one attribute read over a fresh exchange. It builds the read request, waits for the
 * reply, sends an acknowledgement for that reply on the same exchange, and wraps the reply in a
 * ReportDataMessage. The ack is encrypted with the I2R key, and the report is decoded with the R2I
 * key, both taken from the same result.
 */
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using System;
using System.Threading.Tasks;

namespace Zenvatix.Matter.Core.Utilities
{
    internal static class MessageSender
    {
        internal static async Task<ReportDataMessage> SendStandardReadRequestAsync(
            AResult result,
            ExchangeManager exchangeManager,
            IConnection connection,
            int endpoint,
            Cluster cluster,
            byte attribute,
            bool commissioned = false)
        {
            // Use Core Node ID and Peer's Node ID if Commissioned, not for PASE requestst
            ulong sourceNodeId = commissioned ? CoreNodeCertificate.CoreNodeId : 0;
            // Both node IDs stay 0 unless commissioned is true.
            ulong destNodeId = commissioned ? result.DestinationNodeId : 0;

            Exchange exchange = exchangeManager.CreateExchange(connection);

            // Create read request for expressed cluster over an exchange
            var message = MessageBuilder.BuildReadRequest(result, exchange, cluster, attribute, (byte) endpoint, sourceNodeId, destNodeId);
            var response = await exchange.SendRequestAsync(message);
            // A null reply becomes a TimeoutException that names the cluster, attribute, endpoint
            // and exchange ID.
            if (response == null)
            {
                throw new TimeoutException($"No answer to the read of {cluster} attribute {attribute} on endpoint {endpoint} (exchange {exchange.ExchangeId}).");
            }

            // The counter is read from the reply's first four bytes in host byte order. The reply
            // is acknowledged before the report is parsed.
            var ack = MessageBuilder.BuildAck(exchange, result.SessionId, BitConverter.ToUInt32(response.MessageCounter, 0), sourceNodeId, destNodeId, result.EncryptionKeys.I2rKey);
            await exchange.SendRequestAsync(ack, OpCodes.AckNoData);

            // Create report data message from the response bytes
            return new ReportDataMessage(response, result.EncryptionKeys.R2iKey, commissioned, destNodeId);
        }
    }
}
