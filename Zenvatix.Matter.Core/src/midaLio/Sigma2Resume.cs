/*
 * Handles a received Sigma2_Resume frame entirely in the constructor. It reads the responder
 * session id from tag 3 and the resumption id from tag 1, then derives a 16-byte resume key by
 * HKDF-SHA256 from the shared secret, salted with the initiator random and that resumption id. It
 * then checks the MIC from tag 2 with AES-CCM under that key and stores an eight-byte status
 * report as the message to send. The resumption id must be set before the key derivation, which
 * uses it, and the key before verification.
 */
namespace midaLio
{
    using System;
    using System.Linq;
    using System.Text;
    using global::Org.BouncyCastle.Crypto.Engines;
    using global::Org.BouncyCastle.Crypto.Generators;
    using global::Org.BouncyCastle.Crypto.Modes;
    using global::Org.BouncyCastle.Crypto.Parameters;
    using Zenvatix.Matter.Core.Pase.Messages;
    using Zenvatix.Matter.Core.Utilities.MessageFrames;
    using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
    using Zenvatix.Matter.Shared;
    #region Types

    internal sealed class Sigma2Resume
    {
        private ushort responderSessionId;

        private byte[] resumptionId;

        private byte[] sentMessage;

        /// <summary>
        /// Set by DeriveResumeKey and read only by VerifyResumeMic.
        /// </summary>
        private byte[] resumeKey;
        public Sigma2Resume(MessageFrame frame, SessionCredentials credentials, byte[] sharedSecret)
        {
            // Decode the Sigma2_Resume message
            this.SetResponderSessionId(TlvConverter.ConvertToUshort(frame.Payload.PayloadStructure.GetTlvElement(3)));
            this.SetResumptionId(TlvConverter.ConvertToByteArray(frame.Payload.PayloadStructure.GetTlvElement(1)));

            this.DeriveResumeKey(credentials, sharedSecret);

            // verify the received resume MIC
            var resumeMic = TlvConverter.ConvertToByteArray(frame.Payload.PayloadStructure.GetTlvElement(2));
            // A failed check does not throw; it only changes the status report built next.
            var isVerified = this.VerifyResumeMic(resumeMic, sharedSecret);
            this.BuildStatusReport(isVerified);
        }

        public ushort GetResponderSessionId()
        {
            return responderSessionId;
        }

        private void SetResponderSessionId(ushort value)
        {
            responderSessionId = value;
        }
        public byte[] GetResumptionId()
        {
            return resumptionId;
        }

        private void SetResumptionId(byte[] value)
        {
            resumptionId = value;
        }
        public byte[] GetSentMessage()
        {
            return this.sentMessage;
        }

        private void SetSentMessage(byte[] value)
        {
            this.sentMessage = value;
        }
        private void DeriveResumeKey(SessionCredentials credentials, byte[] sharedSecret)
        {
            var info = global::System.Text.Encoding.UTF8.GetBytes(StringDecoder.Decode(""));
            var generator = new global::Org.BouncyCastle.Crypto.Generators.HkdfBytesGenerator(
                new global::Org.BouncyCastle.Crypto.Digests.Sha256Digest());
            // The salt is the initiator random followed by the resumption id just read from the
            // frame.
            var salt = credentials.GetInitiatorRandom().Concat(this.GetResumptionId()).ToArray();
            generator.Init(new global::Org.BouncyCastle.Crypto.Parameters.HkdfParameters(sharedSecret, salt, info));
            var key = new byte[16];
            generator.GenerateBytes(key, 0, 16);
            this.resumeKey = key;
        }
        /// <summary>
        /// Runs CCM in decrypt mode with a 128-bit tag. DoFinal throws when the tag does not match,
        /// and the catch turns that into false. The decrypted bytes are discarded, because only
        /// success matters.
        /// </summary>
        private bool VerifyResumeMic(byte[] resumeMic, byte[] sharedSecret)
        {
            try
            {
                var nonce = global::System.Text.Encoding.UTF8.GetBytes(StringDecoder.Decode(""));
                var associatedText = global::System.Array.Empty<byte>();

                var cipher = new global::Org.BouncyCastle.Crypto.Modes.CcmBlockCipher(new global::Org.BouncyCastle.Crypto.Engines.AesEngine());
                var parameters = new AeadParameters(new KeyParameter(this.resumeKey), 128, nonce, associatedText);
                cipher.Init(false, parameters);
                var plainText = new byte[16];
                var written = cipher.ProcessBytes(resumeMic, 0, resumeMic.Length, plainText, 0);
                cipher.DoFinal(plainText, written);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(StringDecoder.Decode(""), StringDecoder.Decode(""), string.Format(StringDecoder.Decode(""), ex), Array.Empty<object>());
                return false;
            }
        }

        /// <summary>
        /// The report is a 2-byte general code, a 4-byte protocol id and a 2-byte protocol code,
        /// eight bytes in all. On success every byte is zero. On failure the general code bytes are
        /// 01 00 and the protocol code bytes are 02 00, which read little-endian as 1 and 2.
        /// </summary>
        private void BuildStatusReport(bool isVerified)
        {
            var generalCode = new byte[2];
            var protocolId = new byte[4];
            var protocolCode = new byte[2];
            if (!isVerified)
            {
                generalCode = new byte[] { 0x01, 0x00 };
                protocolCode = new byte[] { 0x02, 0x00 };
            }
            this.SetSentMessage(generalCode
                .Concat(protocolId)
                .Concat(protocolCode)
                .ToArray());
        }
        /// <summary>
        /// Parses two hex digits at every even index, e.g. "0aff" gives { 0x0A, 0xFF }; with an
        /// odd-length string the last Substring runs past the end and throws.
        /// </summary>
        public byte[] HexToBytes(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                .Where(index => index % 2 == 0)
                .Select(index => Convert.ToByte(hex.Substring(index, 2), 16))
                .ToArray();
        }
    }
    #endregion
}
