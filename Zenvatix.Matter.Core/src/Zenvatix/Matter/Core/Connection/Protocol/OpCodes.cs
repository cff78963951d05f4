/*
 * Message opcodes held in one byte enum, mixing Interaction Model codes 0x01 to 0x0A with Secure
 * Channel codes from 0x10 up. In Matter an opcode is read together with its protocol id, because
 * each protocol numbers its own opcodes.
 */
using Zenvatix.Matter.Core.Pase.Protocol;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.MessageFrames;

namespace Zenvatix.Matter.Core.Connection.Protocol
{
    public enum OpCodes : byte
    {
        StatusResponseMessage = 0x01,
        ReadRequestMessage = 0x02,
        SubscribeRequestMessage = 0x03,
        SubscribeResponseMessage = 0x04,
        ReportDataMessage = 0x05,
        WriteRequestMessage = 0x06,
        WriteResponseMessage = 0x07,
        InvokeRequestMessage = 0x08,
        InvokeRequestResponse = 0x09,
        TimedRequest = 0x0A,

        // Secure Channel messages
        AckNoData = 0x10,
        /// <summary>
        /// ACK is an alias with the same value as AckNoData, so the two compare equal, and a switch
        /// cannot have case labels for both.
        /// </summary>
        ACK = AckNoData,
        PbkdfParamRequest = 0x20,
        PbkdfParamResponse = 0x21,
        PasePake1 = 0x22,
        PasePake2 = 0x23,
        PasePake3 = 0x24,
        CaseSigma1 = 0x30,
        CaseSigma2 = 0x31,
        CaseSigma3 = 0x32,
        CaseSigma2Resume = 0x33,
        StatusResponse = 0x40,
        IcdCheckIn = 0x50, // SECURE_CHANNEL_OPCODE_ICD_CHECK_IN = 80,
    }
}
