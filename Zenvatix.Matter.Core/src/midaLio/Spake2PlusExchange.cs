/*
 * Runs one side of a SPAKE2+ exchange on a named curve. ComputeEncodedShare derives w0 and w1 from
 * the passcode with PBKDF2, draws a random scalar x and returns the encoded point x·G + w0·M.
 * BuildTranscript reuses those fields to unblind the peer's share, compute Z and V, and lay out a
 * length-prefixed transcript. DeriveConfirmationKeys then splits the transcript hash into an
 * encryption key and two HMAC keys over the shares. W0, W1 and X are set only in ComputeShare, so
 * ComputeEncodedShare must run before BuildTranscript on the same instance.
 */
namespace midaLio
{
    using System;
    using System.Linq;
    using global::Org.BouncyCastle.Asn1.X9;
    using global::Org.BouncyCastle.Crypto.Digests;
    using global::Org.BouncyCastle.Crypto.Engines;
    using global::Org.BouncyCastle.Crypto.Generators;
    using global::Org.BouncyCastle.Crypto.Modes;
    using global::Org.BouncyCastle.Crypto.Parameters;
    using global::Org.BouncyCastle.Math;
    using global::Org.BouncyCastle.Math.EC;
    using Zenvatix.Matter.Core.Commissioning.Pase.Messages;
    using Zenvatix.Matter.Core.Pase.Messages;
    #region Types

    internal sealed class Spake2PlusExchange
    {
        /// <summary>
        /// W0 and W1 are the passcode-derived scalars reduced mod N, and X is the random scalar.
        /// All three are set by ComputeShare and read by BuildTranscript, ComputeZ and ComputeV.
        /// </summary>
        private global::Org.BouncyCastle.Math.BigInteger W0;

        private global::Org.BouncyCastle.Math.BigInteger W1;

        private global::Org.BouncyCastle.Math.BigInteger X;

        /// <summary>
        /// Decoded from the same fixed bytes in both ComputeShare and BuildTranscript.
        /// </summary>
        private global::Org.BouncyCastle.Math.EC.ECPoint M;

        /// <summary>
        /// Looked up once per instance; BuildTranscript makes its own separate lookup to decode the
        /// peer share and N.
        /// </summary>
        private readonly X9ECParameters curveParameters = global::Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName(StringDecoder.Decode(""));

        public Spake2PlusExchange()
        {
        }

        public byte[] ComputeEncodedShare(uint passcode, uint iterations, byte[] salt)
        {
            return this.ComputeShare(passcode, iterations, salt).GetEncoded();
        }

        private ECPoint ComputeShare(uint passcode, uint iterations, byte[] salt)
        {
            // GetByName returns null for an unknown curve name, so these checks fail clearly
            // before any point arithmetic.
            if (this.curveParameters == null)
            {
                throw new Exception(StringDecoder.Decode(""));
            }
            if (this.curveParameters.G == null)
            {
                throw new Exception(StringDecoder.Decode(""));
            }
            DeriveScalars(passcode, iterations, salt, this.curveParameters, out W0, out W1);
            var pointBytes = new byte[] { 0x02, 0x88, 0x6e, 0x2f, 0x97, 0xac, 0xe4, 0x6e, 0x55, 0xba, 0x9d, 0xd7, 0x24, 0x25, 0x79, 0xf2, 0x99, 0x3b, 0x64, 0xe1, 0x6e, 0xf3, 0xdc, 0xab, 0x95, 0xaf, 0xd4, 0x97, 0x33, 0x3d, 0x8f, 0xa1, 0x2f };
            M = this.curveParameters.Curve.DecodePoint(pointBytes);
            var randomBytes = new byte[32];
            using (var generator = global::System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                generator.GetBytes(randomBytes);
            }
            // Sign 1 reads the 32 random bytes as a non-negative magnitude, which is then reduced
            // into the range 0 to N−1.
            X = new BigInteger(1, randomBytes).Mod(this.curveParameters.N);
            // Normalize moves the point to affine coordinates, which GetEncoded needs.
            return this.curveParameters.G.Multiply(X).Add(M.Multiply(W0)).Normalize();
        }

        /// <summary>
        /// The passcode goes to PBKDF2 as four little-endian bytes, e.g. passcode 1 becomes 01 00
        /// 00 00. The length passed is 40*8*2, which is 640, and the two 40-byte slices use 80
        /// bytes of the result. Each slice is read as a positive big-endian integer and reduced mod
        /// N.
        /// </summary>
        internal static void DeriveScalars(uint passcode, uint iterations, byte[] salt, X9ECParameters parameters, out BigInteger w0, out BigInteger w1)
        {
            var passcodeBytes = new byte[4];
            global::System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(passcodeBytes, passcode);
            var derived = KeyDerivation.Pbkdf2(passcodeBytes, salt, iterations, 40 * 8 * 2);
            var w0Value = new BigInteger(1, derived.AsSpan(0, 40).ToArray(), true);
            var w1Value = new BigInteger(1, derived.AsSpan(40, 40).ToArray(), true);
            w0 = w0Value.Mod(parameters.N);
            w1 = w1Value.Mod(parameters.N);
        }

        /// <summary>
        /// First hashes contextPrefix, the request TLV bytes and the response payload into a
        /// context hash. Every later item is preceded by an eight-byte length: BitConverter's four
        /// bytes plus four zero bytes from PadLength. Sixteen zero bytes follow the context hash,
        /// then M, N, both shares, Z, V and w0.
        /// </summary>
        internal byte[] BuildTranscript(PbkdfParamReq request, PbkdfParamResp response, byte[] localShare, byte[] peerShare)
        {
            var mPointBytes = new byte[] { 0x02, 0x88, 0x6e, 0x2f, 0x97, 0xac, 0xe4, 0x6e, 0x55, 0xba, 0x9d, 0xd7, 0x24, 0x25, 0x79, 0xf2, 0x99, 0x3b, 0x64, 0xe1, 0x6e, 0xf3, 0xdc, 0xab, 0x95, 0xaf, 0xd4, 0x97, 0x33, 0x3d, 0x8f, 0xa1, 0x2f };
            M = this.curveParameters.Curve.DecodePoint(mPointBytes);
            var contextPrefix = new byte[]
            {
                0x43, 0x48, 0x49, 0x50, 0x20, 0x50, 0x41, 0x4b, 0x45, 0x20, 0x56, 0x31, 0x20, 0x43, 0x6F, 0x6D, 0x6d, 0x69, 0x73, 0x73, 0x69, 0x6F, 0x6e, 0x69, 0x6e, 0x67,
            };
            byte[] contextHash;
            using (var sha = global::System.Security.Cryptography.SHA256.Create())
            {
                contextHash = sha.ComputeHash(
                    contextPrefix.Concat(request.GetTlvBytes()).Concat(response.Payload).ToArray());
            }
            var identityLengths = new byte[16];
            var parameters = global::Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName(StringDecoder.Decode(""));
            var peerPoint = parameters.Curve.DecodePoint(peerShare);
            var nPointBytes = new byte[] { 0x03, 0xd8, 0xbb, 0xd6, 0xc6, 0x39, 0xc6, 0x29, 0x37, 0xb0, 0x4d, 0x99, 0x7f, 0x38, 0xc3, 0x77, 0x07, 0x19, 0xc6, 0x29, 0xd7, 0x01, 0x4d, 0x49, 0xa2, 0x4b, 0x4f, 0x98, 0xba, 0xa1, 0x29, 0x2b, 0x49 };
            var nPoint = parameters.Curve.DecodePoint(nPointBytes);
            // Removes the peer's blinding: the peer share minus w0·N.
            var unblindedPeerPoint = peerPoint.Add(nPoint.Multiply(W0).Negate());
            var z = this.ComputeZ(unblindedPeerPoint, parameters);
            var v = this.ComputeV(unblindedPeerPoint, parameters);
            var contextLength = global::System.BitConverter.GetBytes(contextHash.Length);
            // w0 is written in exactly 32 bytes, left-padded with zeros when the value is shorter.
            var w0 = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, W0);

            return this.PadLength(contextLength).Concat(contextHash)
                    .Concat(identityLengths)
                    .Concat(this.PadLength(global::System.BitConverter.GetBytes(M.GetEncodedLength(false)))).Concat(M.GetEncoded())
                    .Concat(this.PadLength(global::System.BitConverter.GetBytes(nPoint.GetEncodedLength(false)))).Concat(nPoint.GetEncoded())
                    .Concat(this.PadLength(global::System.BitConverter.GetBytes(localShare.Length))).Concat(localShare)
                    .Concat(this.PadLength(global::System.BitConverter.GetBytes(peerShare.Length))).Concat(peerShare)
                    .Concat(this.PadLength(global::System.BitConverter.GetBytes(z.GetEncodedLength(false)))).Concat(z.GetEncoded())
                    .Concat(this.PadLength(global::System.BitConverter.GetBytes(v.GetEncodedLength(false)))).Concat(v.GetEncoded())
                    .Concat(this.PadLength(global::System.BitConverter.GetBytes(w0.Length))).Concat(w0)
                    .ToArray();
        }

        /// <summary>
        /// Widens a four-byte length to eight bytes by appending zeros, e.g. 32 becomes 20 00 00 00
        /// 00 00 00 00 on a little-endian host.
        /// </summary>
        private byte[] PadLength(byte[] length)
        {
            var padding = new byte[4];
            return length
                .Concat(padding)
                .ToArray();
        }

        /// <summary>
        /// Splits SHA-256 of the transcript into two 16-byte halves. The first seeds HKDF with an
        /// empty salt to give 32 bytes of confirmation keys, and the second is returned as the
        /// encryption key. The local confirmation is HMAC-SHA256 of the peer's share under the
        /// first key, and the expected peer confirmation is HMAC of the local share under the
        /// second.
        /// </summary>
        internal (byte[] encryptionKey, byte[] localConfirmation, byte[] peerConfirmation) DeriveConfirmationKeys(byte[] transcript, byte[] localShare, byte[] peerShare)
        {
            byte[] transcriptHash;
            using (var sha = global::System.Security.Cryptography.SHA256.Create())
            {
                transcriptHash = sha.ComputeHash(transcript);
            }
            var firstHalf = transcriptHash.AsSpan(0, 16);
            var confirmationSeed = firstHalf.ToArray();
            var secondHalf = transcriptHash.AsSpan(16, 16);
            var encryptionKey = secondHalf.ToArray();
            var salt = global::System.Array.Empty<byte>();
            var info = global::System.Text.Encoding.ASCII.GetBytes(StringDecoder.Decode(""));
            var generator = new HkdfBytesGenerator(
                new Sha256Digest());
            generator.Init(new HkdfParameters(confirmationSeed, salt, info));
            var confirmationKeys = new byte[32];
            generator.GenerateBytes(confirmationKeys, 0, 32);
            var localKeySpan = confirmationKeys.AsSpan(0, 16);
            var localKey = localKeySpan.ToArray();
            var peerKeySpan = confirmationKeys.AsSpan(16, 16);
            var peerKey = peerKeySpan.ToArray();
            byte[] localConfirmation;
            using (var hmac = new global::System.Security.Cryptography.HMACSHA256(localKey))
            {
                localConfirmation = hmac.ComputeHash(peerShare);
            }
            byte[] peerConfirmation;
            using (var hmac = new global::System.Security.Cryptography.HMACSHA256(peerKey))
            {
                peerConfirmation = hmac.ComputeHash(localShare);
            }
            return (encryptionKey, localConfirmation, peerConfirmation);
        }

        private ECPoint ComputeZ(ECPoint point, X9ECParameters parameters)
        {
            // Multiplying by the cofactor H before x clears any small-subgroup component of the
            // peer-supplied point.
            return point.Multiply(parameters.H).Multiply(this.X).Normalize();
        }

        private ECPoint ComputeV(ECPoint point, X9ECParameters parameters)
        {
            return point.Multiply(this.W1);
        }

        /// <summary>
        /// The structural comparer matches contents element by element, so distinct arrays with
        /// equal bytes pass, and a null on only one side gives false.
        /// </summary>
        public bool VerifyConfirmation(Pake2 message, byte[] expected)
        {
            if (global::System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(message.CB, expected))
            {
                return true;
            }
            return false;
        }
    }

    #endregion
}
