/*
 * Builds the payload header that goes before an application payload, from values given to the
 * constructor, and serialises it with ToBytes. All fields are readonly, so one instance describes
 * one header. Null secured extensions become an empty array.
 */
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{

	public class PayloadHeader
    {

        /// <summary>
        /// 4.12.1.1 Exchange Flags
        /// </summary>
        private readonly ExchangeFlags exchangeFlag;

        /// <summary>
        /// 4.12.1.2 Secured Extensions
        /// </summary>
        private readonly byte[] securedExtensions;

        /// <summary>
        /// 4.12.1.3 Exchange ID
        /// </summary>
        private readonly ushort exchangeId;

        /// <summary>
        /// 4.12.1.4
        /// </summary>
        private readonly ushort protocolId;

        /// <summary>
        /// 4.12.1.5 Protocol Opcode
        /// </summary>
        private readonly byte protocolOpcode;

        /// <summary>
        /// 4.12.1.6
        /// </summary>
        private readonly uint ackedMessageCounter;

        public PayloadHeader(ExchangeFlags exchangeFlag, OpCodes protocolOpcode,
            ushort exchangeId, ushort protocolId = 0, uint ackedMessageCounter = 0, byte[] securedExtensions = null)
        {
            this.exchangeFlag = exchangeFlag;
            this.protocolOpcode = (byte)protocolOpcode;
            this.exchangeId = exchangeId;
            this.protocolId = protocolId;
            this.ackedMessageCounter = ackedMessageCounter;
            this.securedExtensions = securedExtensions ?? Array.Empty<byte>();
        }

        public byte[] ToBytes()
        {
            // The output layout is flags, opcode, a two-byte exchange id and a two-byte protocol
            // id, then the optional parts. Multi-byte values use host byte order through
            // BitConverter.
            var payloadHeaderBytes = new List<byte>()
            {
                (byte) exchangeFlag,
                protocolOpcode
            };
            var exchangeBytes = BitConverter.GetBytes(exchangeId);
            payloadHeaderBytes.AddRange(exchangeBytes);
            // The protocol id is written whatever the flags are, so the default of 0 still adds
            // two bytes and the fixed part is always six bytes.
            var protoBytes = BitConverter.GetBytes(protocolId);
            payloadHeaderBytes.AddRange(protoBytes);
            // For example, flags with A set and SX clear give 6 + 4 = 10 bytes.
            if ((exchangeFlag & ExchangeFlags.A) == ExchangeFlags.A)
            {
                var counterBytes = BitConverter.GetBytes(ackedMessageCounter);
                payloadHeaderBytes.AddRange(counterBytes);
            }
            if ((exchangeFlag & ExchangeFlags.SX) == ExchangeFlags.SX)
            {
                // The extension bytes are appended exactly as given. MessagePayload.DecodePayload
                // reads a two-byte length before them, so that length has to be part of the array
                // passed in.
                payloadHeaderBytes.AddRange(securedExtensions);
            }
            return payloadHeaderBytes.ToArray();
        }
    }
}
