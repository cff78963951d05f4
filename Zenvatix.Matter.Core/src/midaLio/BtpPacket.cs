/*
 * Holds one BTP packet's control flags, sequence number, optional ack number, total length and
 * payload in read-only fields, and converts it to and from wire bytes. Parse lets the flag byte
 * decide which optional header fields follow. ToBytes writes the same layout back, sizing its
 * buffer with ComputeHeaderLength. The Is* queries each test one control flag bit, and
 * IsStandaloneAck combines them.
 */
using System;
using Zenvatix.Matter.Core.Pase.Connection.Transport.Btp;

namespace midaLio
{
		internal sealed class BtpPacket
		{
			/// <summary>
			/// Stores the payload array reference as given, not a copy. A null payload becomes an
			/// empty array, so later Length checks never see null.
			/// </summary>
			internal BtpPacket(BtpControlFlags controlFlags, byte sequenceNumber, byte? ackNumber, ushort totalLength, byte[] payload)
			{
				this.controlFlags = controlFlags;
				this.sequenceNumber = sequenceNumber;
				this.ackNumber = ackNumber;
				this.totalLength = totalLength;
				this.payload = (payload ?? Array.Empty<byte>());
			}

			internal BtpControlFlags GetControlFlags()
			{
				return this.controlFlags;
			}

			internal byte GetSequenceNumber()
			{
				return this.sequenceNumber;
			}

			internal byte? GetAckNumber()
			{
				return this.ackNumber;
			}

			internal ushort GetTotalLength()
			{
				return this.totalLength;
			}

			internal byte[] GetPayload()
			{
				return this.payload;
			}

			internal bool IsBeginning()
			{
				return (this.GetControlFlags() & BtpControlFlags.Beginning) == BtpControlFlags.Beginning;
			}

			internal bool IsContinuing()
			{
				return (this.GetControlFlags() & BtpControlFlags.Continuing) == BtpControlFlags.Continuing;
			}

			internal bool IsEnding()
			{
				return (this.GetControlFlags() & BtpControlFlags.Ending) == BtpControlFlags.Ending;
			}

			internal bool IsAcknowledgement()
			{
				return (this.GetControlFlags() & BtpControlFlags.Acknowledgement) == BtpControlFlags.Acknowledgement;
			}

			internal bool IsHandshake()
			{
				return (this.GetControlFlags() & BtpControlFlags.Handshake) == BtpControlFlags.Handshake;
			}

			/// <summary>
			/// True for a packet that carries only an acknowledgement: the ack flag is set and none
			/// of Beginning, Continuing or Ending is.
			/// </summary>
			internal bool IsStandaloneAck()
			{
				return this.IsAcknowledgement() && !this.IsBeginning() && !this.IsContinuing() && !this.IsEnding();
			}

			/// <summary>
			/// The header is flags plus sequence number (2 bytes), one more byte for an ack number,
			/// and two more for the total length on a beginning packet; a beginning packet with an
			/// ack gives 2 + 1 + 2 = 5.
			/// </summary>
			internal static int ComputeHeaderLength(bool isBeginning, bool hasAck)
			{
				int length = 2;
				if (hasAck)
				{
					length++;
				}
				if (isBeginning)
				{
					length += 2;
				}
				return length;
			}

			internal byte[] ToBytes()
			{
				// A beginning packet with an ack and a 10-byte payload gets 5 + 10 = 15 bytes.
				byte[] bytes = new byte[BtpPacket.ComputeHeaderLength(this.IsBeginning(), this.GetAckNumber() != null) + this.GetPayload().Length];
				int offset = 0;
				byte flags = (byte)this.GetControlFlags();
				// The ack bit is forced on whenever an ack number is present, so Parse reads the
				// ack byte back.
				if (this.GetAckNumber() != null)
				{
					flags |= (byte)BtpControlFlags.Acknowledgement;
				}
				// Wire order is flags, optional ack number, sequence number, optional total
				// length, then payload.
				bytes[offset++] = flags;
				if (this.GetAckNumber() != null)
				{
					bytes[offset++] = this.GetAckNumber().Value;
				}
				bytes[offset++] = this.GetSequenceNumber();
				if (this.IsBeginning())
				{
					// Total length is written little-endian: 300 (0x012C) goes out as 0x2C then
					// 0x01.
					bytes[offset++] = (byte)this.GetTotalLength();
					bytes[offset++] = (byte)(this.GetTotalLength() >> 8);
				}
				if (this.GetPayload().Length != 0)
				{
					Array.Copy(this.GetPayload(), 0, bytes, offset, this.GetPayload().Length);
				}
				return bytes;
			}

			internal static BtpPacket Parse(byte[] data)
			{
				if (data == null)
				{
					throw new ArgumentNullException(StringDecoder.Decode(""));
				}
				// Two bytes is the smallest accepted packet: flags and sequence number.
				if (data.Length < 2)
				{
					throw new BtpException(string.Format(StringDecoder.Decode(""), data.Length));
				}
				int offset = 0;
				byte flags = data[offset++];
				byte? ackNumber = null;
				// An ack byte follows the flags only when the ack bit is set. Each optional field
				// is bounds-checked before it is read, so truncated input throws BtpException
				// rather than an index error.
				if ((flags & (byte)BtpControlFlags.Acknowledgement) == (byte)BtpControlFlags.Acknowledgement)
				{
					if (offset >= data.Length)
					{
						throw new BtpException(StringDecoder.Decode(""));
					}
					ackNumber = data[offset++];
				}
				if (offset >= data.Length)
				{
					throw new BtpException(StringDecoder.Decode(""));
				}
				byte sequenceNumber = data[offset++];
				ushort totalLength = 0;
				if ((flags & (byte)BtpControlFlags.Beginning) == (byte)BtpControlFlags.Beginning)
				{
					if (offset + 2 > data.Length)
					{
						throw new BtpException(StringDecoder.Decode(""));
					}
					// This little-endian read mirrors ToBytes: bytes 0x2C, 0x01 give 300.
					totalLength = (ushort)(data[offset] | data[offset + 1] << 8);
					offset += 2;
				}
				// Everything after the header is payload, which may be empty, as in a 2-byte
				// packet with no optional fields.
				int payloadLength = data.Length - offset;
				byte[] payload = new byte[payloadLength];
				if (payloadLength > 0)
				{
					Array.Copy(data, offset, payload, 0, payloadLength);
				}
				return new BtpPacket((BtpControlFlags)flags, sequenceNumber, ackNumber, totalLength, payload);
			}

			public override string ToString()
			{
				// When there is no ack number, separate decoded text takes the place of the
				// number.
				string ackText = (this.GetAckNumber() == null) ? StringDecoder.Decode("") : this.GetAckNumber().Value.ToString();
				return string.Format(StringDecoder.Decode(""), new object[]
				{
					this.GetControlFlags(),
					this.GetSequenceNumber(),
					ackText,
					this.GetTotalLength(),
					this.GetPayload().Length
				});
			}

			private readonly BtpControlFlags controlFlags;

			private readonly byte sequenceNumber;

			private readonly byte? ackNumber;

			private readonly ushort totalLength;

			/// <summary>
			/// The payload is never null after construction, and GetPayload returns this same array
			/// without copying it.
			/// </summary>
			private readonly byte[] payload;
		}
}
