using System;
using Zenvatix.Matter.Core.Pase.Connection.Transport.Btp;

namespace midaLio
{
		internal sealed class BtpPacket
		{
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

			internal bool IsStandaloneAck()
			{
				return this.IsAcknowledgement() && !this.IsBeginning() && !this.IsContinuing() && !this.IsEnding();
			}

			internal static int ComputeHeaderLength(bool isBeginning, bool hasAck)
			{
				int num = 2;
				if (hasAck)
				{
					num++;
				}
				if (isBeginning)
				{
					num += 2;
				}
				return num;
			}

			internal byte[] ToBytes()
			{
				byte[] array = new byte[BtpPacket.ComputeHeaderLength(this.IsBeginning(), this.GetAckNumber() != null) + this.GetPayload().Length];
				int num = 0;
				byte b = (byte)this.GetControlFlags();
				if (this.GetAckNumber() != null)
				{
					b |= 8;
				}
				array[num++] = b;
				if (this.GetAckNumber() != null)
				{
					array[num++] = this.GetAckNumber().Value;
				}
				array[num++] = this.GetSequenceNumber();
				if (this.IsBeginning())
				{
					array[num++] = (byte)this.GetTotalLength();
					array[num++] = (byte)(this.GetTotalLength() >> 8);
				}
				if (this.GetPayload().Length != 0)
				{
					Array.Copy(this.GetPayload(), 0, array, num, this.GetPayload().Length);
				}
				return array;
			}

			internal static BtpPacket Parse(byte[] data)
			{
				if (data == null)
				{
					throw new ArgumentNullException(StringDecoder.Decode(""));
				}
				if (data.Length < 2)
				{
					throw new BtpException(string.Format(StringDecoder.Decode(""), data.Length));
				}
				int num = 0;
				byte b = data[num++];
				byte? b2 = null;
				if ((b & 8) == 8)
				{
					if (num >= data.Length)
					{
						throw new BtpException(StringDecoder.Decode(""));
					}
					b2 = new byte?(data[num++]);
				}
				if (num >= data.Length)
				{
					throw new BtpException(StringDecoder.Decode(""));
				}
				byte b3 = data[num++];
				ushort num2 = 0;
				if ((b & 1) == 1)
				{
					if (num + 2 > data.Length)
					{
						throw new BtpException(StringDecoder.Decode(""));
					}
					num2 = (ushort)((int)data[num] | (int)data[num + 1] << 8);
					num += 2;
				}
				int num3 = data.Length - num;
				byte[] array = new byte[num3];
				if (num3 > 0)
				{
					Array.Copy(data, num, array, 0, num3);
				}
				return new BtpPacket((BtpControlFlags)b, b3, b2, num2, array);
			}

			public override string ToString()
			{
				string text = (this.GetAckNumber() == null) ? StringDecoder.Decode("") : this.GetAckNumber().Value.ToString();
				return string.Format(StringDecoder.Decode(""), new object[]
				{
					this.GetControlFlags(),
					this.GetSequenceNumber(),
					text,
					this.GetTotalLength(),
					this.GetPayload().Length
				});
			}

			private readonly BtpControlFlags controlFlags;

			private readonly byte sequenceNumber;

			private readonly byte? ackNumber;

			private readonly ushort totalLength;

			private readonly byte[] payload;
		}
}
