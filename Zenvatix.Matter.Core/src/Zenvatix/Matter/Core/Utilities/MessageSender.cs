/*
 * Reads a single attribute over a new exchange and gathers a report that may arrive in several
 * chunks. Each chunk that has more to follow is answered with a status report. The reply to that
 * status report is the next chunk. After the last chunk, a standalone ack is sent. Pending acks
 * are also registered with the exchange manager, so that it can resend them. All attribute reports
 * are merged into the first ReportDataMessage, which is then returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;
using midaLio;

namespace Zenvatix.Matter.Core.Utilities
{
    using StringDecoder = midaLio.StringDecoder;

    public static class MessageSender
    {
        /// <summary>
        /// Sends a standard read request and returns the Report Data, collecting the attribute reports of all chunks.
        /// </summary>
        public static async Task<ReportDataMessage> SendStandardReadRequestAsync(AResult result, ExchangeManager exchangeManager, IConnection connection, int endpoint, Cluster cluster, uint attribute, bool commissioned = false)
        {
            // Uncommissioned reads use node id 0 for both source and destination. Commissioned
            // reads use the core node id and the result's destination.
            ulong nodeId = commissioned ? CoreNodeCertificate.CoreNodeId : 0UL;
            ulong destNodeId = commissioned ? result.DestinationNodeId : 0UL;
            Exchange exchange = exchangeManager.CreateExchange(connection);
            byte[] request = MessageBuilder.BuildReadRequest(result, exchange, cluster, attribute, (ushort)endpoint, nodeId, destNodeId);
            MessageFrame messageFrame = await exchange.SendRequestAsync(request);
            // A null frame means no response arrived, and it is reported as a timeout.
            if (messageFrame == null)
            {
                throw new TimeoutException(string.Format(StringDecoder.Decode("xauKuUOOYBOnvXtQr0l9o7gmAwaaoq3bX1YvD7jvs8ThqADg0tKjYe0Ww+Buk+Cw3csHpAnctAm1nkGqluQXvOA=="), cluster, attribute, endpoint, exchange.ExchangeId));
            }
            ReportDataMessage reportMsg = new ReportDataMessage(messageFrame, result.EncryptionKeys.R2iKey, commissioned, destNodeId);
            ReportDataMessage chunk = reportMsg;
            // Starts the combined list with the first chunk's reports. Each later chunk appends to
            // it.
            List<AttributeReport> attributeReports = new List<AttributeReport>(reportMsg.AttributeReports);
            int chunkCount = 1;
            while (chunk.ChunkedMessage)
            {
                // Caps the loop: on the 32nd pass it completes the exchange and throws before
                // requesting any further chunk.
                if (chunkCount >= 32)
                {
                    exchange.Complete();
                    throw new Exception(string.Format(StringDecoder.Decode("jWR95kz0OV6oeyH8BwyCGleQoaxeSsbi8OcMbsbCUe7hSnxOIdEPKY耄桨耘恬翕耘愉﨟ㆧחﮊיﮋמﮌر蜯㷮ﮱ䀻喍"), cluster, attribute, endpoint, chunkCount));
                }
                // Registers an ack for the chunk just received. The status report request then
                // asks the peer for the next chunk.
                MessageSender.RegisterPendingAck(result, exchangeManager, connection, exchange, messageFrame, nodeId, destNodeId);
                byte[] statusReport = MessageBuilder.BuildStatusReport(result, exchange, messageFrame, nodeId, destNodeId, ExchangeFlags.I | ExchangeFlags.R);
                messageFrame = await exchange.SendRequestAsync(statusReport);
                if (messageFrame == null)
                {
                    throw new TimeoutException(string.Format(StringDecoder.Decode("5v163/vGSoL2OxZpEmtPE8OOht2y2iaVHxGemFb2kydeJjySdK/S2ptAe646xzzHsdJTPoZ6lw86dMMozonCvw=="), cluster, attribute, endpoint, exchange.ExchangeId));
                }
                chunk = new ReportDataMessage(messageFrame, result.EncryptionKeys.R2iKey, commissioned, destNodeId);
                attributeReports.AddRange(chunk.AttributeReports);
                chunkCount++;
            }
            // The counter of the final frame is read as a uint from its first four bytes, with
            // byte order following the host, and it is the counter the standalone ack
            // acknowledges.
            uint messageCounter = BitConverter.ToUInt32(messageFrame.MessageCounter, 0);
            byte[] ack = MessageBuilder.BuildAck(exchange, result.SessionId, messageCounter, nodeId, destNodeId, result.EncryptionKeys.I2rKey);
            await exchange.SendRequestAsync(ack, OpCodes.AckNoData);
            // The same frame is also registered, so the exchange manager holds a callback that can
            // send this ack again.
            MessageSender.RegisterPendingAck(result, exchangeManager, connection, exchange, messageFrame, nodeId, destNodeId);
            // The first message ends up holding the reports from every chunk. For example, chunks
            // with 3, 2 and 1 reports give 6.
            reportMsg.MergeAttributeReports(attributeReports);
            // Logs only when more than one chunk or more than one report was received.
            if (chunkCount > 1 || attributeReports.Count > 1)
            {
                Logger.Info(StringDecoder.Decode("98Sn1jK1BmvcAmq+H0JekqWs/rGc9vrQuT/TBH8/6O3Imnlps7wnOjc4OnFZgFwXhz/g"), StringDecoder.Decode("svdga3EtjRaF83xrcDyNHLP3f3pHKpg5kutgbA=="), string.Format(StringDecoder.Decode("ycPuXvnIUeVZBEP/fs8FPknJM88LAfbLvWfEbUs1ac1Ria98CnU73iKYWUo7uOY5hNC5mjVELjM6jBHUnqUp+luv0c3b7lI2x3KeJxM67bTOv9CsGJcc9GjyMJ1NXmEhc8bXIN7/"), cluster, attribute, endpoint, attributeReports.Count, chunkCount));
            }
            // For a status response, Data is logged as an unsigned integer, or as null when it is
            // some other element.
            if (reportMsg.IsStatusResponse)
            {
                Logger.Info(StringDecoder.Decode("98Sn1jK1BmvcAmq+H0JekqWs/rGc9vrQuT/TBH8/6O3Imnlps7wnOjc4OnFZgFwXhz/g"), StringDecoder.Decode("svdga3EtjRaF83xrcDyNHLP3f3pHKpg5kutgbA=="), string.Format(StringDecoder.Decode("ycPuXvnIUeVZBEP/fs8FPknJM88LAfbLvWfEbUs1ac1Ria98CnU73iKYWUo7uOY5hNC5mjVELjM6jBHUnqUp+luv0c3b7lI2x3KeJxM67bTOv9CsGJcc9GjyMJ1NXmEXfsaG"), cluster, attribute, endpoint, (reportMsg.Data as TlvUnsignedInteger)?.Value));
            }
            return reportMsg;
        }

        /// <summary>
        /// Registers a deferred ack with the exchange manager, keyed by session id and the frame's
        /// message counter. When the callback runs, it builds an ack for that counter, encrypted
        /// with the i2r key, and sends it without waiting.
        /// </summary>
        private static void RegisterPendingAck(AResult result, ExchangeManager exchangeManager, IConnection connection, Exchange exchange, MessageFrame frame, ulong sourceNodeId, ulong destNodeId)
        {
            uint messageCounter = BitConverter.ToUInt32(frame.MessageCounter, 0);
            exchangeManager.RegisterAck(result.SessionId, messageCounter, delegate
            {
                byte[] messageBytes = MessageBuilder.BuildAck(exchange, result.SessionId, messageCounter, sourceNodeId, destNodeId, result.EncryptionKeys.I2rKey);
                MessageSender.SendBytes(connection, messageBytes);
            });
        }

        internal static void SendBytes(IConnection connection, byte[] data)
        {
            // The send is not awaited. A continuation that runs only on failure logs the base
            // exception message, so a send error never reaches the caller.
            connection.SendAsync(data).ContinueWith(delegate (Task t)
            {
                Logger.Warning(StringDecoder.Decode("ocnIZOuqnvArMXEq26By5sBngBvutaNR+kYkGF3ZUKy3ke0aQ0HQK8zgsA=="), StringDecoder.Decode("s/d9akw9rRuK"), StringDecoder.Decode("1tgxRyDmhD8OUpb0J+AS+elliVA+") + t.Exception?.GetBaseException().Message);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
