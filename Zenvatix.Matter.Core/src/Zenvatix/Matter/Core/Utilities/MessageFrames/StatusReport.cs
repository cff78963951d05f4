/*
 * Holds a status report as raw fields, built either from a code and protocol values or by parsing
 * received bytes, and writes it back out with ToBytes. Both constructors log the fields at debug
 * level. The layout is two bytes of general code, four of protocol id and two of protocol code,
 * then any additional information.
 */
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Shared;
using System;
using System.Linq;
using System.Text;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames
{
	public class StatusReport
    {         
        public GeneralCode GeneralCodeEnum { get; private set; }

        private readonly byte[] GeneralCodeBytes;

        private readonly byte[] ProtocolIdBytes;

        private readonly byte[] ProtocolCodeBytes;

        /// <summary>
        /// Only the first two of the four protocol id bytes are read.
        /// </summary>
        public ushort ProtocolId => BitConverter.ToUInt16(ProtocolIdBytes, 0);

        public ushort ProtocolCode => BitConverter.ToUInt16(ProtocolCodeBytes, 0);

        private readonly byte[] AdditionalInformation;

        public StatusReport(GeneralCode code, byte protocolId = 0, byte protocolCode = 1)
        {
            // Values are written in host byte order. The protocol id is widened to int so it fills
            // four bytes, as the parser expects, and ToBytes then gives eight bytes in all.
            GeneralCodeBytes = BitConverter.GetBytes((short)code);
            GeneralCodeEnum = code;
            ProtocolIdBytes = BitConverter.GetBytes((int)protocolId);
            ProtocolCodeBytes = BitConverter.GetBytes((short)protocolCode);
            AdditionalInformation = Array.Empty<byte>();
            PrintStatusInfo();
        }

        public StatusReport(byte[] message)
        {
            var span = message.AsSpan();
            // A message shorter than eight bytes makes one of these Slice calls throw. Exactly
            // eight bytes leaves AdditionalInformation empty.
            GeneralCodeBytes = span.Slice(0, 2).ToArray();
            GeneralCodeEnum = (GeneralCode)BitConverter.ToInt16(GeneralCodeBytes, 0);
            ProtocolIdBytes = span.Slice(2, 4).ToArray();
            ProtocolCodeBytes = span.Slice(6, 2).ToArray();
            AdditionalInformation = message.Length > 8 ? span.Slice(8, span.Length-8).ToArray() : Array.Empty<byte>();
            PrintStatusInfo();
        }
        
        public byte[] ToBytes()
        {
            // Additional information is appended only when it is not empty.
            var statusBytes = GeneralCodeBytes.Concat(ProtocolIdBytes).Concat(ProtocolCodeBytes).ToArray();
            if (AdditionalInformation.Length != 0)
            {
                statusBytes = statusBytes.Concat(AdditionalInformation).ToArray();
            }
            return statusBytes;
        }

        private void PrintStatusInfo()
        {
            Logger.Debug("STATUSREPORT", "PrintStatusInfo", $"General Code: {GeneralCodeEnum}");
            Logger.Debug("STATUSREPORT", "PrintStatusInfo", "Protocol Id: "+BitConverter.ToString(ProtocolIdBytes));
            Logger.Debug("STATUSREPORT", "PrintStatusInfo", "Protocol Code: " + BitConverter.ToString(ProtocolCodeBytes));
            Logger.Debug("STATUSREPORT", "PrintStatusInfo", "Addtional Info: " + BitConverter.ToString(AdditionalInformation));
        }
    }
}
