/*
 * Turns a received message frame into decoded report data. The constructor decrypts the frame's
 * payload with r2iKey and the node id as eight bytes. Parse then decodes the payload header and
 * reads the TLV body: the attribute reports, the tag 3 flag kept in ChunkedMessage, and a single
 * Data element. MergeAttributeReports replaces the reports with a merged list, for example from
 * several chunks, and sets Data again from it.
 */
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
    public class ReportDataMessage
    {
        public ATlvElement Data { get; set; }

        public bool IsStatusResponse { get; private set; }

        public bool ChunkedMessage { get; set; }

        public MessageFrame DeserialisedMessageFrame { get; private set; }

        /// <summary>
        /// The attribute reports of this message, or of all the chunks once merged.
        /// </summary>
        public List<AttributeReport> AttributeReports { get; private set; } = new List<AttributeReport>();
        /// <summary>
        /// parse the bytes back to MessageFrame classes...
        /// </summary>
        /// <param name="response"></param>
        /// <param name="r2iKey"></param>
        public ReportDataMessage(MessageFrame response, byte[] r2iKey, bool commissioned = false, ulong nodeId = 0)
        {
            // The node id is converted to eight bytes in host byte order before decryption.
            var nodebytes = BitConverter.GetBytes(nodeId);
            var decryptedPayload = Decryption.DecryptPayload(response, r2iKey, commissioned, nodebytes);
            Parse(decryptedPayload, response);
        }

        /// <summary>
        /// Takes the attribute reports of all the chunks, list items appended to their list, and the
        /// value of the first attribute as Data.
        /// </summary>
        public void MergeAttributeReports(List<AttributeReport> reports)
        {
            AttributeReports = AttributeReport.Merge(reports);
            // Reports with IsStatus set are skipped. If all are status reports or the list is
            // empty, Data keeps its earlier value.
            var first = AttributeReports.FirstOrDefault(report => !report.IsStatus);
            if (first != null)
            {
                Data = first.Value;
            }
        }

        #region Private Methods

        private void Parse(byte[] message, MessageFrame messageFrame)
        {
            // Any exception in decoding or in walking the tree is caught and logged as a warning,
            // so the constructor does not throw. The object may then be left partly filled, for
            // example with DeserialisedMessageFrame set but Data null.
            try
            {
                // Decoding uses the decrypted bytes, not the frame's stored payload. After a
                // status response, a check-in or an empty payload, PayloadStructure is null and
                // parsing ends in the catch.
                messageFrame.Payload.DecodePayload(message);
                DeserialisedMessageFrame = messageFrame;
                var payloadStructure = messageFrame.Payload.PayloadStructure;
                AttributeReports = AttributeReport.ReadAll(payloadStructure);
                if (payloadStructure.TryGetTlvElement(3, out var tlvElement))//check if chunked message
                {
                    ChunkedMessage = TlvConverter.ConvertToBool(tlvElement);
                }
                // Tag 1 holds the reports, and only its first element (tag 0) feeds Data. If that
                // element has a tag 1 entry, Data is that container's tag 2 element; otherwise the
                // status path below applies.
                if (payloadStructure.TryGetTlvElement(1, out var containerElement))
                {
                    var container = containerElement as ATlvContainer;
                    if (container != null && container.TryGetTlvElement(0, out var element))
                    {
                        var reportDataElement = element as ATlvContainer;
                        if (reportDataElement.TryGetTlvElement(1, out var dataElement))
                        {
                            Data = (dataElement as ATlvContainer).GetTlvElement(2);
                        }
                        else
                        {
                            reportDataElement.GetTlvElement(1);
                            // On the status path, the element's tag 0 container holds a tag 1
                            // container whose tag 0 element becomes Data, and IsStatusResponse is
                            // set.
                            var subSubElement = (reportDataElement.GetTlvElement(0) as ATlvContainer).GetTlvElement(1) as ATlvContainer;
                            Data = subSubElement.GetTlvElement(0);
                            IsStatusResponse = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Warning("READREPORTMESSAGE", "Parse", $"Exception received: {ex}");
            }
        }
        #endregion
    }
}
