using System;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// A cluster's commands, sent over a secure session (PASE while commissioning, CASE after).
    /// </summary>
    public abstract class ACommissioningManager
    {
        protected readonly AResult _sessionResult;
        protected readonly ExchangeManager _exchangeManager;
        protected readonly IConnection _connection;

        protected ACommissioningManager(AResult sessionResult, ExchangeManager exchangeManager, IConnection connection)
        {
            _sessionResult = sessionResult;
            _exchangeManager = exchangeManager;
            _connection = connection;
        }

        /// <summary>
        /// Invokes the command on a new exchange, acknowledges the answer and gives the fields of the
        /// response command. When no response command is expected, a status alone is an answer too,
        /// given as a structure with the status at tag 0.
        /// </summary>
        protected async Task<ATlvContainer> InvokeAsync(Cluster cluster, uint command, TlvStructure fields, string name, byte endpoint = 0, bool expectsResponse = true)
        {
            // Over CASE the messages carry both operational node ids, as the reads do; over PASE both are 0.
            bool commissioned = _sessionResult is CaseResult;
            ulong nodeId = commissioned ? CoreNodeCertificate.CoreNodeId : 0UL;
            ulong destNodeId = commissioned ? _sessionResult.DestinationNodeId : 0UL;
            Exchange exchange = _exchangeManager.CreateExchange(_connection);
            byte[] request = MessageBuilder.BuildInvokeRequest(_sessionResult, exchange, cluster, (byte)command, fields, endpoint, nodeId, destNodeId);
            MessageFrame response = await exchange.SendRequestAsync(request).ConfigureAwait(false)
                ?? throw new TimeoutException($"{name}: the device did not answer.");

            byte[] ack = MessageBuilder.BuildAck(exchange, _sessionResult.SessionId, BitConverter.ToUInt32(response.MessageCounter, 0), nodeId, destNodeId, _sessionResult.EncryptionKeys.I2rKey);
            await exchange.SendRequestAsync(ack, OpCodes.AckNoData).ConfigureAwait(false);

            return new InvokeRequestResponse(response, _sessionResult.EncryptionKeys.R2iKey, true, expectsResponse, _sessionResult.DestinationNodeId).GetStructResponse();
        }
    }
}
