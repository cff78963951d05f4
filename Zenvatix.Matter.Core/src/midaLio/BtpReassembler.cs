/*
 * Rebuilds one message from an ordered series of BTP segments. A beginning segment fixes the
 * expected total length and opens a buffer, each later segment's payload is appended to it, and
 * the ending segment returns the assembled bytes once the buffered count matches. The buffer field
 * doubles as the in-progress flag, so Reset, which disposes and nulls it, returns the object to
 * idle after each completed message and before the errors raised once data is buffered.
 */
namespace midaLio
{
    using System;
    using System.IO;
    using Zenvatix.Matter.Core.Pase.Connection.Transport.Btp;

    #region Types

    internal sealed class BtpReassembler
    {
        /// <summary>
        /// A beginning segment may announce at most this many bytes: 1280 passes and 1281 is
        /// rejected.
        /// </summary>
        private const int MaximumMessageLength = 1280;

        /// <summary>
        /// Non-null only while a message is being assembled, and IsInProgress tests exactly this.
        /// </summary>
        private MemoryStream buffer;

        /// <summary>
        /// Total length announced by the beginning segment; zero when idle.
        /// </summary>
        private int expectedLength;

        public BtpReassembler()
        {
        }
        internal bool IsInProgress()
        {
            return this.buffer != null;
        }

        internal int GetBufferedLength()
        {
            return this.buffer?.Length is long len ? (int)len : 0;
        }
        /// <summary>
        /// Returns null while more segments are expected and the whole message on the ending
        /// segment, so a segment that is both beginning and ending yields its message at once.
        /// </summary>
        internal byte[] ProcessSegment(BtpPacket segment)
        {
            if (segment is null)
            {
                throw new ArgumentNullException(nameof(segment));
            }

            if (segment.IsBeginning())
            {
                if (this.IsInProgress())
                {
                    // Read before Reset, because Reset discards the buffer this count comes from.
                    int lost = this.GetBufferedLength();
                    Reset();
                    throw new BtpException(string.Format("Start of new message with a message already in progress, total bytes lost {0}", lost));
                }

                if (segment.GetTotalLength() > MaximumMessageLength)
                {
                    throw new BtpException(string.Format("Message length {0} greater than max message length {1}", segment.GetTotalLength(), MaximumMessageLength));
                }

                if (segment.GetTotalLength() == 0)
                {
                    throw new BtpException("Message with no length");
                }

                this.expectedLength = segment.GetTotalLength();
                // The stream is pre-sized to the announced length, e.g. 300 bytes for a message
                // announced as 300.
                this.buffer = new MemoryStream(this.expectedLength);
            }
            else if (!this.IsInProgress())
            {
                throw new BtpException(string.Format("Unexpected continue message with sequence number {0} and no beginning frame", segment.GetControlFlags()));
            }

            if (segment.GetPayload().Length > 0)
            {
                this.buffer.Write(segment.GetPayload(), 0, segment.GetPayload().Length);
            }

            // Checked after every append, so an overrun fails as soon as it happens: expected 100,
            // buffered 60, and a 50-byte payload gives 110 and throws here.
            if (this.buffer.Length > this.expectedLength)
            {
                var actual = (int)this.buffer.Length;
                Reset();
                throw new BtpException(string.Format("Message too long, expected {0}, actual {1}", actual, this.expectedLength));
            }

            if (!segment.IsEnding())
            {
                return null;
            }

            // Catches a short message, e.g. 90 bytes buffered when the ending segment of a
            // 100-byte message arrives.
            if (this.buffer.Length != this.expectedLength)
            {
                int actual = (int)this.buffer.Length;
                Reset();
                throw new BtpException(string.Format("Message wrong length, expected {0}, actual {1}", actual, this.expectedLength));
            }

            // The bytes are copied out before Reset disposes the stream.
            var message = this.buffer.ToArray();
            this.Reset();
            return message;
        }

        internal void Reset()
        {
            this.buffer?.Dispose();
            this.buffer = null;
            this.expectedLength = 0;
        }

        #endregion
    }
}
