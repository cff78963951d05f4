using System;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
    /// <summary>
    /// The device's answer to an invoke request: the fields of its response command, or, when it
    /// answered with a status alone, the status structure (the status at tag 0).
    /// </summary>
    public class InvokeRequestResponse
    {
        private readonly ATlvContainer fields;

        public bool IsStatusResponse { get; private set; }

        public InvokeRequestResponse(MessageFrame response, byte[] r2iKey, bool useSecureSessionForCryptography = true, bool responseExpected = true, ulong sourceNodeId = 0)
        {
            byte[] payload = useSecureSessionForCryptography
                ? Decryption.DecryptPayload(response, r2iKey, true, BitConverter.GetBytes(sourceNodeId))
                : response.Payload.FullPayloadBytes;
            response.Payload.DecodePayload(payload);
            ATlvContainer message = response.Payload.PayloadStructure;

            // InvokeResponses (tag 1) holds an InvokeResponseIB: a Command (tag 0) whose fields are at
            // tag 1, or a Status (tag 1) whose StatusIB is at tag 1. A StatusResponse message holds the
            // status at tag 0 itself.
            if (message.TryGetTlvElement(1, out ATlvElement responses) && responses is ATlvContainer list && list.Count > 0)
            {
                var responseIb = (ATlvContainer)list[0];
                if (responseIb.TryGetTlvElement(0, out ATlvElement command))
                {
                    fields = ((ATlvContainer)command).TryGetTlvElement(1, out ATlvElement data) ? (ATlvContainer)data : new TlvStructure();
                    return;
                }
                fields = (ATlvContainer)((ATlvContainer)responseIb.GetTlvElement(1)).GetTlvElement(1);
            }
            else
            {
                fields = message;
            }
            IsStatusResponse = true;
            uint status = TlvConverter.ConvertToUint(fields.GetTlvElement(0));
            if (responseExpected && status != 0)
            {
                throw new InvalidOperationException($"The device answered the command with status 0x{status:X2}.");
            }
        }

        /// <summary>The first field of the response (tag 0).</summary>
        public ATlvElement GetResponseValue() => fields.GetTlvElement(0);

        public ATlvContainer GetStructResponse() => fields;
    }
}
