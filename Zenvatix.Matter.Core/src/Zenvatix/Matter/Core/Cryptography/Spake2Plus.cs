using System;
using System.Collections;
using Zenvatix.Matter.Core.Pase.Messages;
using Org.BouncyCastle.Math.EC;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;
using Zenvatix.Matter.Core.Commissioning.Pase.Messages;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using System.Linq;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Digests;
using System.Buffers.Binary;
using midaLio;

namespace Zenvatix.Matter.Core.Cryptography
{
    /// <summary>
    /// Implementation of the Spake2+ cryptographic key exchange protocol
    /// </summary>
    internal class Spake2Plus
    {
        private const int PBKDF_MULTIPLIER = 2;

        private BigInteger _w0;
        private BigInteger _w1;
        private BigInteger _x;
        private ECPoint _m;

        // Elliptic curve used by the protocol (secp256r1)
        private readonly X9ECParameters _curve = ECNamedCurveTable.GetByName("secp256r1");

        public byte[] PakeValueEncodedInitiator(uint passcode, uint iterations, byte[] salt)
        {
            // These bytes are sent as pA and must be the same bytes later passed to CreateTT and
            // ComputeSecretAndVerifiers.
            return PakeValuesInitiator(passcode, iterations, salt).GetEncoded();
        }

        // This function computes the initiator's share pA = x*G + w0*M
        private ECPoint PakeValuesInitiator(uint passcode, uint iterations, byte[] salt)
        {
            if (_curve == null)
            {
                throw new Exception("Curve not found");
            }

            if (_curve.G == null)
            {
                throw new Exception("Generator point G not found");
            }

            // Write 32-bit PIN code to buffer
            byte[] passcodeBytes = new byte[4];
            // The passcode goes into PBKDF as 4 little-endian bytes, so both sides must use this
            // byte order to reach the same w0 and w1.
            BinaryPrimitives.WriteUInt32LittleEndian(passcodeBytes, passcode);

            // Two 40-byte values (w0 and w1), length given in bits
            byte[] hash = KeyDerivation.Pbkdf2(passcodeBytes, salt, iterations, 640);
            // The 640-bit PBKDF output is 80 bytes: bytes 0..39 give w0 and bytes 40..79 give w1.
            // Each is read as a positive integer and reduced modulo the curve order N so it is a
            // valid scalar.
            BigInteger w0 = new BigInteger(1, [.. hash.AsSpan(0, 40)], true);
            BigInteger w1 = new BigInteger(1, [.. hash.AsSpan(40, 40)], true);
            _w0 = w0.Mod(_curve.N);
            _w1 = w1.Mod(_curve.N);

            // Precomputed generation constant M
            byte[] mBytes =
            [
                0x02, 0x88, 0x6e, 0x2f, 0x97, 0xac, 0xe4, 0x6e,
                0x55, 0xba, 0x9d, 0xd7, 0x24, 0x25, 0x79, 0xf2,
                0x99, 0x3b, 0x64, 0xe1, 0x6e, 0xf3, 0xdc, 0xab,
                0x95, 0xaf, 0xd4, 0x97, 0x33, 0x3d, 0x8f, 0xa1,
                0x2f
            ];
            // CreateTT decodes M again for itself, so it does not rely on this assignment.
            _m = _curve.Curve.DecodePoint(mBytes);

            // Generate a random scalar x
            byte[] randomBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            // x is kept in a field because CalculateZ needs the same x later. Calling this again
            // replaces x, w0 and w1, so one instance serves one exchange.
            _x = new BigInteger(1, randomBytes).Mod(_curve.N);

            // Behaviour for this line defined in: https://www.rfc-editor.org/rfc/rfc9383.html
            // Called 'Shared Value'
            ECPoint sharedValue = _curve.G.Multiply(_x).Add(_m.Multiply(_w0)).Normalize();
            return sharedValue;
        }

        /// <summary>
        /// Calculate the TT buffer for the session exchange
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <param name="pA"></param>
        /// <param name="pB"></param>
        /// <returns></returns>
        internal byte[] CreateTT(PbkdfParamReq request, PbkdfParamResp response, byte[] pA, byte[] pB)
        {
            // Generate elliptic curve point 'M' used in the SPAKE2+ protocol (RFC 9383)
            byte[] mBytes =
            [
                0x02, 0x88, 0x6e, 0x2f, 0x97, 0xac, 0xe4, 0x6e,
                0x55, 0xba, 0x9d, 0xd7, 0x24, 0x25, 0x79, 0xf2,
                0x99, 0x3b, 0x64, 0xe1, 0x6e, 0xf3, 0xdc, 0xab,
                0x95, 0xaf, 0xd4, 0x97, 0x33, 0x3d, 0x8f, 0xa1,
                0x2f
            ];
            // M is decoded from the same bytes as in PakeValuesInitiator.
            _m = _curve.Curve.DecodePoint(mBytes);

            // Combines the request response sent in plain-text during commissioning.
            // This prevents manipulation of the plain-text exchange
            byte[] context = // UTF-8 => "CHIP PAKE V1 Commissioning"
            [
                0x43, 0x48, 0x49, 0x50, 0x20, 0x50, 0x41, 0x4b, 0x45, 0x20, 0x56, 0x31, 0x20, 0x43, 0x6f, 0x6d,
                0x6d, 0x69, 0x73, 0x73, 0x69, 0x6f, 0x6e, 0x69, 0x6e, 0x67
            ];
            byte[] contextHash;
            using (SHA256 contextSha256 = SHA256.Create())
            {
                // The hash covers the context bytes, then the request TLV, then the response
                // payload. Both sides must hash the same bytes in the same order.
                contextHash = contextSha256.ComputeHash(context.Concat(request.GetTlvBytes()).Concat(response.Payload).ToArray());
            }

            // Sixteen zero bytes are placed in the transcript with no length prefix in front of
            // them.
            byte[] ta = new byte[16];

            // This loads the same named curve as _curve.
            X9ECParameters secp256r1 = ECNamedCurveTable.GetByName("secp256r1");
            ECPoint pBPoint = secp256r1.Curve.DecodePoint(pB);
            byte[] nBytes =
            [
                0x03, 0xd8, 0xbb, 0xd6, 0xc6, 0x39, 0xc6, 0x29, 0x37, 0xb0, 0x4d, 0x99, 0x7f, 0x38, 0xc3, 0x77,
                0x07, 0x19, 0xc6, 0x29, 0xd7, 0x01, 0x4d, 0x49, 0xa2, 0x4b, 0x4f, 0x98, 0xba, 0xa1, 0x29, 0x2b,
                0x49
            ];

            // Generate ECPoint N
            ECPoint n = secp256r1.Curve.DecodePoint(nBytes);

            // Account for w0
            ECPoint unblindedPB = pBPoint.Add((n.Multiply(_w0).Negate()));

            // Z and V are both taken from pB minus w0·N. PakeValuesInitiator must run first on
            // this instance, because it sets _x, _w0 and _w1.
            ECPoint z = CalculateZ(unblindedPB, secp256r1);
            ECPoint v = CalculateV(unblindedPB, secp256r1);

            // Lengths need to be in blocks of 8 bytes
            byte[] hashLength = BitConverter.GetBytes(contextHash.Length);

            // Each field except ta is an 8-byte length followed by its bytes. The order is context
            // hash, ta, M, N, pA, pB, Z, V, w0. A 32-byte hash gets the prefix 20 00 00 00 00 00
            // 00 00 on a little-endian host.
            byte[] tTInput =
                PadLength(hashLength)
                .Concat(contextHash)
                .Concat(ta)
                .Concat(
                PadLength(BitConverter.GetBytes(_m.GetEncodedLength(false)))
                .Concat(_m.GetEncoded())
                ).Concat(
                PadLength(BitConverter.GetBytes(n.GetEncodedLength(false)))
                .Concat(n.GetEncoded())
                ).Concat(
                PadLength(BitConverter.GetBytes(pA.Length))
                .Concat(pA)
                ).Concat(
                PadLength(BitConverter.GetBytes(pB.Length))
                .Concat(pB)
                ).Concat(
                PadLength(BitConverter.GetBytes(z.GetEncodedLength(false)))
                .Concat(z.GetEncoded())
                ).Concat(
                PadLength(BitConverter.GetBytes(v.GetEncodedLength(false)))
                .Concat(v.GetEncoded())
                ).Concat(
                PadLength(BitConverter.GetBytes(32))
                .Concat(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, _w0)))
                .ToArray();

            return tTInput;
        }

        // Pad a 4-byte length value to 8 bytes
        private byte[] PadLength(byte[] length)
        {
            // Four zero bytes are appended, so a 4-byte length from BitConverter becomes 8 bytes.
            // For example, 65 becomes 41 00 00 00 00 00 00 00 on a little-endian host.
            byte[] padded = new byte[4];
            return length.Concat(padded).ToArray();
        }

        /// <summary>
        /// Generate values for cA and cB, random values produced by both parties to ensure non-corruption of shared
        /// point X and Y, generated from pA and pB
        /// </summary>
        /// <param name="tT"></param>
        /// <param name="pA"></param>
        /// <param name="pB"></param>
        /// <returns></returns>
        internal (byte[] Ke, byte[] cA, byte[] cB) ComputeSecretAndVerifiers(byte[] tT, byte[] pA, byte[] pB)
        {
            // Create 'transcript hash' (hash of everything said so far)
            byte[] hash;
            using (SHA256 sha256 = SHA256.Create())
            {
                // SHA-256 gives 32 bytes, which are split below into two 16-byte halves.
                hash = sha256.ComputeHash(tT);
            }

            Console.WriteLine($"TT Hash length is {hash.Length}");
            Console.WriteLine();

            // Split the hash of TT: first half derives the confirmation keys, second half is the shared secret
            byte[] Ka = hash.AsSpan(0, 16).ToArray();
            byte[] Ke = hash.AsSpan(16, 16).ToArray();
            byte[] salt = Array.Empty<byte>();
            byte[] info = System.Text.Encoding.ASCII.GetBytes("ConfirmationKeys");

            // Run Ka through the Hash-Based Key-Derivation Function
            // cA and cB establish that both parties know the pin without revealing it
            HkdfBytesGenerator hkdf = new HkdfBytesGenerator(new Sha256Digest());
            // Ka is the input key material. The empty array takes the salt position and
            // "ConfirmationKeys" the info position. 32 bytes are drawn from the output.
            hkdf.Init(new HkdfParameters(Ka, salt, info));
            byte[] confirmationKeys = new byte[32];
            hkdf.GenerateBytes(confirmationKeys, 0, 32);

            // First half 'I2RConfirmKey', second half 'R2IConfirmKey'
            byte[] cAKey = confirmationKeys.AsSpan(0, 16).ToArray();
            byte[] cBKey = confirmationKeys.AsSpan(16, 16).ToArray();

            // Runs pA and pB through a keyed hashing algorithm (SHA256)
            // MAC is a tag attatched to the data that can be verified after reaching
            // authorised destination to ensure it has not been altered in transit
            byte[] cA;
            using (var hmac = new HMACSHA256(cAKey))
            {
                // cA is an HMAC over pB with the first key, and cB is an HMAC over pA with the
                // second. Swapping the keys or the inputs breaks agreement with the peer.
                cA = hmac.ComputeHash(pB);
            }

            byte[] cB;
            using (var hmac = new HMACSHA256(cBKey))
            {
                cB = hmac.ComputeHash(pA);
            }

            Console.WriteLine(BitConverter.ToString(cB, 0));

            return (Ke, cA, cB);
        }

        // Calculate shared key Z from w0, pB and private X
        private ECPoint CalculateZ(ECPoint y, X9ECParameters curve)
        {
            // Z = h*X*(Y-w0*N)
            return y.Multiply(curve.H).Multiply(_x).Normalize();
        }

        /// <summary>
        /// Calculate V parameter in the above function
        /// </summary>
        /// <param name="y"></param>
        /// <param name="curve"></param>
        /// <returns></returns>
        private ECPoint CalculateV(ECPoint y, X9ECParameters curve)
        {
            // V = w1·(pB − w0·N). It is returned without normalising.
            return y.Multiply(_w1);
        }

        /// <summary>
        /// Check the values for cB created in both the commissionee and commissioner. If these values do not align
        /// this indicates that the provided devices do not have a shared key and exchange will fail
        /// </summary>
        /// <param name="pake2"></param>
        /// <param name="hBx"></param>
        /// <returns></returns>
        public bool ValidateCbValue(Pake2 pake2, byte[] hBx)
        {
            // This compares the arrays element by element, not by reference. A null on only one
            // side gives false.
            if (StructuralComparisons.StructuralEqualityComparer.Equals(pake2.CB, hBx))
            {
                return true;
            }

            return false;
        }
    }
}
