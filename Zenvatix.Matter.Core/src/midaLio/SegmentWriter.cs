/*
 * Splits one outgoing message of at most 1280 bytes into BTP packets that each fit the given MTU.
 * The constructor checks the size and the MTU. Each NextSegment call then copies the next run of
 * bytes after the current offset and sets the Beginning, Continuing, Ending and Acknowledgement
 * flags. Callers loop while HasMore is true and supply the sequence and acknowledgement numbers
 * themselves, since the writer tracks only its offset.
 */
using System;
using Zenvatix.Matter.Core.Pase.Connection.Transport.Btp;

namespace midaLio
{
    /// <summary>
    /// Outgoing messages are split into BTP segments and sent as a sequence of individual messages (BTP packets) over the same session. 
    /// </summary>
    internal sealed class SegmentWriter
    {
        private readonly byte[] _data;
        private readonly int _mtu;
        private int _offset;
        private bool _isStarted;

        internal SegmentWriter(byte[] data, int mtu)
        {
            // As per the Whitepaper's use of BTP,  the data should not exceed 1280 in size base on IP MTU constraints.
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (data.Length > 1280)
            {
                throw new BtpException(string.Format(StringDecoder.Decode(""), data.Length, 1280));
            }

            int headerSize = BtpPacket.ComputeHeaderLength(true, true);

            // The header is sized for a first segment that also carries an acknowledgement, so
            // such a segment still has room for at least one payload byte.
            if (mtu <= headerSize)
            {
                throw new BtpException(string.Format(StringDecoder.Decode(""), mtu, headerSize));
            }

            _data = data;
            _mtu = mtu;
        }

        internal int PayloadLength()
        {
            return _data.Length;
        }

        internal bool HasMore()
        {
            // Returns true before the first segment even for an empty message, so a zero-length
            // payload still yields one packet flagged both Beginning and Ending.
            return !_isStarted || _offset < _data.Length;
        }

        internal BtpPacket NextSegment(byte sequenceNumber, byte? acknowledgeNumber)
        {
            if (!HasMore())
            {
                throw new InvalidOperationException(StringDecoder.Decode(""));
            }

            BtpControlFlags controlFlags;

            bool beginning = !_isStarted;

            int headerSize = BtpPacket.ComputeHeaderLength(beginning, acknowledgeNumber.HasValue);

            int availableBytes = _mtu - headerSize;

            int remainingBytes = (_data.Length - _offset);

            // For example, a 300-byte message with 95 bytes free on every call gives payloads of
            // 95, 95, 95 and 15 bytes, flagged Beginning, Continuing, Continuing and Ending.
            int bytesToCopy = Math.Min(availableBytes, remainingBytes);

            byte[] segmentPayload = new byte[bytesToCopy];

            Array.Copy(_data, _offset, segmentPayload, 0, bytesToCopy);

            _offset += bytesToCopy;

            _isStarted = true;

            bool ending = (_offset >= _data.Length);

            controlFlags = BtpControlFlags.None;

            if (beginning)
            {
                controlFlags |= BtpControlFlags.Beginning;
            }

            if (ending)
            {
                controlFlags |= BtpControlFlags.Ending;
            }

            if (!beginning && !ending)
            {
                controlFlags |= BtpControlFlags.Continuing;
            }

            // The Acknowledgement flag follows acknowledgeNumber, which the header size above
            // already accounted for.
            if (acknowledgeNumber.HasValue)
            {
                controlFlags |= BtpControlFlags.Acknowledgement;
            }

            // Only the first segment carries the total message length, which fits a ushort because
            // the constructor caps it at 1280.
            return new BtpPacket(controlFlags,
                         sequenceNumber,
                         acknowledgeNumber,
                         beginning ? (ushort)_data.Length : (ushort)0,
                         segmentPayload);
        }
    }
}
