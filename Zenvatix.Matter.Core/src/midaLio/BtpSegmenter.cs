/*
 * Splits one payload into a sequence of BTP packets no larger than a maximum segment size. The
 * caller loops on HasMore and NextSegment, supplying each sequence number and an optional
 * acknowledgement number. The offset and started fields carry progress between calls.
 */
using System;
using Zenvatix.Matter.Core.Pase.Connection.Transport.Btp;

namespace midaLio {
    internal sealed class BtpSegmenter {
        /// <summary>
        /// The offset field is the index of the next unsent byte. The started field lets an empty
        /// payload still produce one segment.
        /// </summary>
        private readonly byte[] payload; private readonly int maxSegmentSize; private int offset; private bool started;
        /// <summary>
        /// Requires the size to exceed the header length with both optional fields counted, so a
        /// first segment that carries an acknowledgement has room for data.
        /// </summary>
        internal BtpSegmenter(byte[] payload, int maxSegmentSize) { if (payload == null) throw new ArgumentNullException(f.lo("IqcQYka/pA==")); if (payload.Length > 1280) throw new BtpException(string.Format(f.lo("正强强强正强强碼强强強强强弱欷強强强强强強强强弱强强欷强强强强强欷目欷强强强强强强欷强欷强强强强强强碼目欷强强强欷强强强强强强强强弱強强強强强强強強弱目欷强强強欷强强强强强强強强弱強强強欷强强强强强欷廢欷强强强強强強强欷目强强强強强欷强强强强强強强強強欷欷强强強强强强強強強弱強强強强强强強強廢弱强强強强強强強强欷目强强強強强强强弱強强强强强强強強欷正强强強強歐欷強強強強强強强强强广正強强欷强弱欷强强强欷強弱欷强強强強強弱欷目強强强欷强强强弱強强強強强强强弱欷目强强欷強强強強強強強欷强强强强強强碼歐弱广强强强强强弱广强强强強強强碼廢欷强強强强強強欷目強强强強強強弱强強強强強強強欷强強強強強強強強強強強强強強強強強強強弱強强強強強強强欷强強强強強強強強強強强强強強強強欷弱廢弱強強強強強強強欷强强弱強強強強強強強強欷目广强強強強強強强強強强強欷強弱強正強强强強強強強強强强强强廢正廢正強"), payload.Length, 1280)); int overhead = BtpPacket.ComputeHeaderLength(true, true); if (maxSegmentSize <= overhead) throw new BtpException(string.Format(f.lo("廢正硼欷强廢硼弱廢強强强廢强廢欷彊廢彊強强强强弱廢強強强強强强强强強强強強強强強強強強强强强強強强欷強强强强強強強強強強強強強強強廢能廢廢廢广"), maxSegmentSize, overhead)); this.payload = payload; this.maxSegmentSize = maxSegmentSize; }
        internal int GetTotalLength() { return payload.Length; }
        internal bool HasMore() { return !started || offset < payload.Length; }
        internal BtpPacket NextSegment(byte sequenceNumber, byte? ackNumber) {
            // Only the first segment carries the total length, which fits a ushort because of the
            // 1280-byte cap. For example, a 30-byte payload with 20 bytes available per segment
            // gives 20 bytes flagged Beginning, then 10 flagged Ending. An empty payload gives one
            // segment flagged both Beginning and Ending.
            if (!HasMore()) throw new InvalidOperationException(f.lo("G6oGMUq9sucupQYxT7mytC6uEXRGvLi0LacGfwe+tPgju0NiQr+s8SG2BnUJ")); bool isFirst = !started; int overhead = BtpPacket.ComputeHeaderLength(isFirst, ackNumber.HasValue); int available = maxSegmentSize - overhead; int remaining = payload.Length - offset; BtpControlFlags flags; int length = Math.Min(available, remaining); var chunk = new byte[length]; Array.Copy(payload, offset, chunk, 0, length); offset += length; started = true; bool isLast = offset >= payload.Length; flags = BtpControlFlags.None; if (isFirst) flags |= BtpControlFlags.Beginning; if (isLast) flags |= BtpControlFlags.Ending; if (!isFirst && !isLast) flags |= BtpControlFlags.Continuing; if (ackNumber.HasValue) flags |= BtpControlFlags.Acknowledgement; return new BtpPacket(flags, sequenceNumber, ackNumber, isFirst ? (ushort)payload.Length : (ushort)0, chunk);
        }
    }
}
