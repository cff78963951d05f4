/*
 * Decodes a write-response frame into per-attribute status reports. The constructor decrypts the
 * payload with the r2i key, decodes it into the frame's payload, and reads the container at
 * context tag 0 as a status list. If the decoded structure is missing, or that element is not a
 * container, ReadStatuses receives null.
 */
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
    public class WriteResponseMessage
    {
        private System.Collections.Generic.List<AttributeReport> statuses;

        public WriteResponseMessage(MessageFrame response, byte[] r2iKey, ulong nodeId)
        {
            // The node id bytes come from BitConverter, so their byte order follows the host.
            byte[] payload = Decryption.DecryptPayload(response, r2iKey, true, System.BitConverter.GetBytes(nodeId));
            response.Payload.DecodePayload(payload);
            this.SetStatuses(AttributeReport.ReadStatuses(response.Payload.PayloadStructure?.GetTlvElement(0UL) as ATlvContainer));
        }

        public System.Collections.Generic.List<AttributeReport> Statuses
        {
            get
            {
                return this.statuses;
            }
        }

        private void SetStatuses(System.Collections.Generic.List<AttributeReport> value)
        {
            this.statuses = value;
        }
    }
}
