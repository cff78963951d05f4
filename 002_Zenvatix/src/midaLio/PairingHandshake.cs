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

    internal sealed class PairingHandshake
    {
        private ushort responderSessionId;

        private byte[] peerRandom;

        private byte[] sentMessage;

        private byte[] sessionKey;
        public PairingHandshake(MessageFrame frame, SessionCredentials credentials, byte[] passcodeSeed)
        {
            // Decode the pbkdf response
            this.SetResponderSessionId(TlvConverter.ConvertToUshort(frame.Payload.PayloadStructure.GetTlvElement(3)));
            this.SetPeerRandom(TlvConverter.ConvertToByteArray(frame.Payload.PayloadStructure.GetTlvElement(1)));

            this.DeriveSessionKey(credentials, passcodeSeed);

            // verify the received confirm message
            var cipherText = TlvConverter.ConvertToByteArray(frame.Payload.PayloadStructure.GetTlvElement(2));
            var isVerified = this.VerifyCipherText(cipherText, passcodeSeed);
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
        public byte[] GetPeerRandom()
        {
            return peerRandom;
        }

        private void SetPeerRandom(byte[] value)
        {
            peerRandom = value;
        }
        public byte[] GetSentMessage()
        {
            return this.sentMessage;
        }

        private void SetSentMessage(byte[] value)
        {
            this.sentMessage = value;
        }
        private void DeriveSessionKey(SessionCredentials credentials, byte[] passcodeSeed)
        {
            var info = global::System.Text.Encoding.UTF8.GetBytes(StringDecoder.Decode(""));
            var generator = new global::Org.BouncyCastle.Crypto.Generators.HkdfBytesGenerator(
                new global::Org.BouncyCastle.Crypto.Digests.Sha256Digest());
            var salt = credentials.GetRandomNonce().Concat(this.GetPeerRandom()).ToArray();
            generator.Init(new global::Org.BouncyCastle.Crypto.Parameters.HkdfParameters(passcodeSeed, salt, info));
            var key = new byte[16];
            generator.GenerateBytes(key, 0, 16);
            this.sessionKey = key;
        }
        private bool VerifyCipherText(byte[] cipherText, byte[] passcodeSeed)
        {
            try
            {
                var nonce = global::System.Text.Encoding.UTF8.GetBytes(StringDecoder.Decode(""));
                var associatedText = global::System.Array.Empty<byte>();

                var cipher = new global::Org.BouncyCastle.Crypto.Modes.CcmBlockCipher(new global::Org.BouncyCastle.Crypto.Engines.AesEngine());
                var parameters = new AeadParameters(new KeyParameter(this.sessionKey), 128, nonce, associatedText);
                cipher.Init(false, parameters);
                var plainText = new byte[16];
                var written = cipher.ProcessBytes(cipherText, 0, cipherText.Length, plainText, 0);
                cipher.DoFinal(plainText, written);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(StringDecoder.Decode(""), StringDecoder.Decode(""), string.Format(StringDecoder.Decode(""), ex), Array.Empty<object>());
                return false;
            }
        }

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
