/*
 * Runs the initiator side of a CASE handshake over one exchange and returns the resulting session
 * data. EstablishCaseAsync creates the exchange, sends Sigma1 and waits for Sigma2. BeginSession
 * instead takes an exchange, credentials and a Sigma2 frame that the caller already has. Both
 * paths end in CompleteHandshakeAsync, which sends Sigma3, checks the status response,
 * acknowledges it, derives keys and builds a CaseResult. The fields carry state between steps:
 * credentials is set while Sigma1 is built, handshake from Sigma2, and certificate while Sigma3 is
 * built. Key derivation needs all three, so the steps must run in this order on one instance.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Commissioning.Case;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.Identity;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities.Cryptography;
using Zenvatix.Matter.Core.Utilities.MessageFrames;

namespace midaLio
{
	internal sealed class CaseSession
	{
		/// <summary>
		/// Only the certificate's NodeId is used.
		/// </summary>
		internal Task<CaseResult> EstablishCaseAsync(NodeOperationalCertificate certificate, ExchangeManager exchangeManager, IConnection connection)
		{
			return this.EstablishCaseAsync(certificate.NodeId, exchangeManager, connection);
		}

		internal async Task<CaseResult> EstablishCaseAsync(ulong peerNodeId, ExchangeManager exchangeManager, IConnection connection)
		{
			this.peerNodeId = peerNodeId;
			this.exchange = exchangeManager.CreateExchange(connection);
			this.exchangeId = this.exchange.ExchangeId;
			// SendSigma1Async sets credentials through its out argument, which is why credentials
			// is checked only after it returns.
			MessageFrame messageFrame = await this.SendSigma1Async();
			if (this.credentials == null)
			{
				throw new ArgumentNullException(StringDecoder.Decode(""));
			}
			// A null frame from the exchange is treated as a failed handshake.
			if (messageFrame == null)
			{
				throw new CaseEstablishmentException(StringDecoder.Decode(""));
			}
			return await this.CompleteHandshakeAsync(messageFrame);
		}

		/// <summary>
		/// Used when Sigma1 and Sigma2 were exchanged elsewhere. Every field that
		/// CompleteHandshakeAsync reads must be set here first.
		/// </summary>
		internal Task<CaseResult> BeginSession(Exchange exchange, SessionCredentials credentials, MessageFrame frame, ulong peerNodeId)
		{
			this.peerNodeId = peerNodeId;
			this.exchange = exchange;
			this.exchangeId = exchange.ExchangeId;
			this.credentials = credentials;
			return this.CompleteHandshakeAsync(frame);
		}

		private async Task<CaseResult> CompleteHandshakeAsync(MessageFrame sigma2)
		{
			// The handshake state is built from Sigma2 and the Sigma1 credentials, and it must
			// exist before BuildSigma3 and DeriveSessionKeys run.
			this.handshake = new SessionHandshake(sigma2, this.credentials);
			// Sigma2's message counter is passed on so that Sigma3 acknowledges it.
			MessageFrame messageFrame = await this.SendSigma3Async(sigma2.MessageCounter);
			if (messageFrame == null)
			{
				throw new CaseEstablishmentException(StringDecoder.Decode(""));
			}
			// Throws unless the reply carries a success status report.
			CaseSession.ValidateStatusReport(messageFrame);
			// Builds an ack for the status response, reading its counter from the first four bytes
			// as a 32-bit value.
			byte[] array = MessageBuilder.BuildAck(this.exchange, 0, BitConverter.ToUInt32(messageFrame.MessageCounter, 0), this.sourceNodeId, 0UL, null);
			Exchange exchange = this.exchange;
			if (exchange == null)
			{
				throw new ArgumentNullException(StringDecoder.Decode(""));
			}
			await exchange.SendRequestAsync(array, new OpCodes[]
			{
				OpCodes.AckNoData
			});

			EncryptionKeys encryptionKeys = this.DeriveSessionKeys();
			SessionHandshake handshake = this.handshake;
			if (handshake == null)
			{
				throw new ArgumentNullException(StringDecoder.Decode(""));
			}
			// The returned identifier is built from the fabric identifier and the peer node id.
			string text = OperationalIdentity.NodeMdnsIdentifier(this.credentials.GetFabricIdentifier(), this.peerNodeId);
			return new CaseResult(handshake.GetSharedSecret(), handshake.GetResumptionId(), text, handshake.GetSessionId(), encryptionKeys, this.peerNodeId);
		}

		/// <summary>
		/// Success needs both the general code Success and the protocol code Status_Success. A
		/// missing report, or any other pair of codes, throws with the codes in the message.
		/// </summary>
		private static void ValidateStatusReport(MessageFrame frame)
		{
			StatusReport statusReport = frame.Payload.StatusReport;
			if (statusReport == null)
			{
				throw new CaseEstablishmentException(string.Format(StringDecoder.Decode(""), frame.Payload.ProtocolOpcode));
			}
			SecureChannelStatus secureChannelStatus = (SecureChannelStatus)statusReport.ProtocolCode;
			if (statusReport.GeneralCodeEnum == GeneralCode.Success && secureChannelStatus == SecureChannelStatus.Status_Success)
			{
				return;
			}
			throw new CaseEstablishmentException(string.Format(StringDecoder.Decode(""), new object[]
			{
				statusReport.GeneralCodeEnum,
				secureChannelStatus,
				statusReport.ProtocolId,
				statusReport.ProtocolCode
			}));
		}

		private async Task<MessageFrame> SendSigma1Async()
		{
			// Passing the field as the out argument lets BuildSigma1 write this.credentials
			// directly, so it can read this.credentials right after assigning it.
			byte[] buffer = this.BuildSigma1(out this.credentials);
			new MessageFrame(buffer);
			Exchange exchange = this.exchange;
			if (exchange == null)
			{
				throw new ArgumentNullException(StringDecoder.Decode(""));
			}
			return await exchange.SendRequestAsync(buffer, new OpCodes[]
			{
				OpCodes.CaseSigma2
			});
		}

		/// <summary>
		/// Random.Next(65500) yields 0 through 65499, so the cast to ushort never truncates.
		/// </summary>
		private ushort GenerateSessionId()
		{
			return (ushort)new Random().Next(65500);
		}

		private byte[] BuildSigma1(out SessionCredentials credentials)
		{
			credentials = new SessionCredentials(this.peerNodeId, this.GenerateSessionId(), null, null);
			// Sigma1 opens the exchange, so its payload header acknowledges no counter (0).
			PayloadHeader payloadHeader = new PayloadHeader(ExchangeFlags.I, OpCodes.CaseSigma1, this.exchangeId, 0, 0U, null);
			byte[] payloadBytes = payloadHeader.ToBytes();
			uint nextMessageCounter = this.exchange.GetNextMessageCounter();
			// Each message takes the exchange's next counter and uses the fixed sourceNodeId as
			// its source.
			PacketHeader packetHeader = new PacketHeader(MessageFlags.S, 0, nextMessageCounter, 0UL, this.sourceNodeId, null, null);
			// The frame is the packet header, then the payload header, then the credentials' TLV
			// body.
			return packetHeader.ToBytes().Concat(payloadBytes).Concat(this.credentials.GetTlvBytes()).ToArray<byte>();
		}

		private async Task<MessageFrame> SendSigma3Async(byte[] messageCounter)
		{
			byte[] buffer = this.BuildSigma3(messageCounter, out this.certificate);
			new MessageFrame(buffer);
			Exchange exchange = this.exchange;
			if (exchange == null)
			{
				throw new ArgumentNullException(StringDecoder.Decode(""));
			}
			return await exchange.SendRequestAsync(buffer, new OpCodes[]
			{
				OpCodes.StatusResponse
			});
		}

		private byte[] BuildSigma3(byte[] messageCounter, out CommissioningCertificate certificate)
		{
			certificate = new CommissioningCertificate(this.credentials, this.handshake);
			// Sigma3 also sets flag A and carries Sigma2's counter as the acknowledged message id.
			ExchangeFlags exchangeFlags = ExchangeFlags.I | ExchangeFlags.A;
			uint responseId = BitConverter.ToUInt32(messageCounter, 0);
			PayloadHeader payloadHeader = new PayloadHeader(exchangeFlags, OpCodes.CaseSigma3, this.exchangeId, 0, responseId, null);
			byte[] payloadBytes = payloadHeader.ToBytes();
			PacketHeader packetHeader = new PacketHeader(MessageFlags.S, 0, this.exchange.GetNextMessageCounter(), 0UL, this.sourceNodeId, null, null);
			// Reads this.certificate, which the out argument has just set.
			return packetHeader.ToBytes().Concat(payloadBytes).Concat(this.certificate.ToTlvBytes()).ToArray<byte>();
		}

		/// <summary>
		/// Throws if any of the three handshake steps has not yet run.
		/// </summary>
		private EncryptionKeys DeriveSessionKeys()
		{
			if (this.credentials == null)
			{
				throw new Exception(StringDecoder.Decode(""));
			}
			if (this.handshake == null)
			{
				throw new Exception(StringDecoder.Decode(""));
			}
			if (this.certificate == null)
			{
				throw new Exception(StringDecoder.Decode(""));
			}
			byte[] result;
			using (SHA256 sha = SHA256.Create())
			{
				// Hashes the Sigma1 TLV, the Sigma2 payload and the Sigma3 TLV, concatenated in
				// send order, with SHA-256. Changing the order changes every derived key.
				result = sha.ComputeHash(this.credentials.GetTlvBytes().Concat(this.handshake.GetPayloadBytes()).Concat(this.certificate.ToTlvBytes()).ToArray<byte>());
			}
			// The salt is the operational IPK followed by the 32-byte hash, and the shared secret
			// is the HKDF input key.
			byte[] salt = this.credentials.GetOperationalIpk().Concat(result).ToArray<byte>();
			byte[] array = this.handshake.GetSharedSecret();
			string text = StringDecoder.Decode("");
			return KeyDerivation.DeriveKeys(array, salt, text);
		}

		private ulong peerNodeId;

		private ushort exchangeId;

		private Exchange exchange;

		/// <summary>
		/// Fixed node id, used as the source in every packet header this class builds.
		/// </summary>
		private ulong sourceNodeId = 14893586904035559047UL;

		private SessionCredentials credentials;

		private SessionHandshake handshake;

		private CommissioningCertificate certificate;
	}
}
