/*
 * Prepares initiator-side material for a session handshake message and serialises it as TLV. The
 * constructor runs in a fixed order. PrepareDestination draws a 32-byte initiator random, derives
 * the operational IPK and computes the destination id. When a resumption id is given,
 * DeriveResumeMic builds on that random. GenerateEphemeralKeyPair then creates the EC key pair,
 * and BuildTlv reads all of these values. The setters are private, so the values change only
 * inside this class.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Zenvatix.Matter.Core.Commissioning.Identity;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;
using Zenvatix.Matter.Shared.Utilities;

internal sealed class SessionCredentials
{
    private readonly ulong nodeId;
    private readonly ushort sessionId;
    private byte[] resumptionId;
    private AsymmetricCipherKeyPair keyPair;
    private byte[] tlvBytes;
    private byte[] operationalIpk;
    private byte[] resumeMic;
    private byte[] hkdfSalt;
    private byte[] initiatorRandom;
    private byte[] destinationId;
    private byte[] fabricIdentifier;
    /// <summary>
    /// Used as the HKDF input key material in DeriveOperationalIpk.
    /// </summary>
    private readonly byte[] epochKey = new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    public SessionCredentials(ulong nodeId, ushort sessionId, byte[] resumptionId = null, byte[] sharedSecret = null)
    {
        this.nodeId = nodeId;
        this.sessionId = sessionId;
        this.resumptionId = resumptionId;
        // This must come first, because DeriveResumeMic salts with the initiator random set here
        // and BuildTlv needs the destination id.
        this.PrepareDestination();
        if (resumptionId != null)
            this.DeriveResumeMic(sharedSecret);

        this.GenerateEphemeralKeyPair();
        this.BuildTlv(resumptionId != null);
    }

    public AsymmetricCipherKeyPair GetKeyPair()
    {
        return this.keyPair;
    }

    private void SetKeyPair(AsymmetricCipherKeyPair value)
    {
        this.keyPair = value;
    }

    public byte[] GetTlvBytes()
    {
        return this.tlvBytes;
    }

    private void SetTlvBytes(byte[] value)
    {
        this.tlvBytes = value;
    }

    public byte[] GetOperationalIpk()
    {
        return this.operationalIpk;
    }

    private void SetOperationalIpk(byte[] value)
    {
        this.operationalIpk = value;
    }

    public byte[] GetResumeMic()
    {
        return this.resumeMic;
    }

    private void SetResumeMic(byte[] value)
    {
        this.resumeMic = value;
    }

    public byte[] GetHkdfSalt()
    {
        return this.hkdfSalt;
    }

    private void SetHkdfSalt(byte[] value)
    {
        this.hkdfSalt = value;
    }

    public byte[] GetInitiatorRandom()
    {
        return this.initiatorRandom;
    }

    private void SetInitiatorRandom(byte[] value)
    {
        this.initiatorRandom = value;
    }

    public byte[] GetFabricIdentifier()
    {
        return this.fabricIdentifier;
    }

    private void SetFabricIdentifier(byte[] value)
    {
        this.fabricIdentifier = value;
    }

    private void PrepareDestination()
    {
        byte[] data = new byte[32];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            rng.GetBytes(data);

        HmacDrbg drbg = new HmacDrbg(data);
        // The generator is seeded with 32 bytes from the system RNG, and a null additional input
        // skips the pre-update, giving 32 bytes of initiator random.
        this.SetInitiatorRandom(drbg.Generate(32, null));

        ECPublicKeyParameters rootPublicKey = RootCertificate.RootCertKeyPair.Public as ECPublicKeyParameters;
        // The HMAC message is the random (32 bytes), the root public key in uncompressed point
        // encoding, the fabric id bytes in reversed order and the node id in BitConverter byte
        // order.
        var messageBytes = this.GetInitiatorRandom()
            .Concat(rootPublicKey.Q.GetEncoded(false))
            .Concat(CoreNodeCertificate.FabricIdBytes.Reverse().ToArray())
            .Concat(BitConverter.GetBytes(this.nodeId))
            .ToArray();

        // The IPK is the HMAC key for the destination id, so it must exist before the hash;
        // deriving it also stores the fabric identifier.
        this.SetOperationalIpk(this.DeriveOperationalIpk());

        using (HMACSHA256 hmac = new HMACSHA256(this.GetOperationalIpk()))
            this.destinationId = hmac.ComputeHash(messageBytes);
    }

    /// <summary>
    /// Runs HKDF-SHA256 with epochKey as input key material, the compressed fabric id as salt and
    /// an ASCII info string, keeping the first 16 bytes.
    /// </summary>
    private byte[] DeriveOperationalIpk()
    {
        byte[] ipk = CoreNodeCertificate.IPK;
        byte[] info = ASCIIEncoding.ASCII.GetBytes(StringDecoder.Decode("puBhelISiQHB5D8hEg=="));
        byte[] salt = this.GetCompressedFabricId();

        this.SetFabricIdentifier(salt);
        HkdfBytesGenerator hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(new HkdfParameters(this.epochKey, salt, info));
        byte[] destination = new byte[16];
        hkdf.GenerateBytes(destination, 0, 16);

        return destination;
    }

    private byte[] GetCompressedFabricId()
    {
        return OperationalIdentity.CompressedFabricIdentifier();
    }

    /// <summary>
    /// Any exception is logged rather than thrown, which leaves the key pair null.
    /// </summary>
    private void GenerateEphemeralKeyPair()
    {
        try
        {
            var curveId = new DerObjectIdentifier(StringDecoder.Decode(""));
            SecureRandom random = new SecureRandom();
            var keyGenParam = new ECKeyGenerationParameters(curveId, random);
            ECKeyPairGenerator gen = new ECKeyPairGenerator(StringDecoder.Decode(""));
            gen.Init(keyGenParam);
            AsymmetricCipherKeyPair key = gen.GenerateKeyPair();
            this.SetKeyPair(key);
        }
        catch (Exception ex)
        {
            Logger.Error(
                StringDecoder.Decode("rPN6e0crwyuI9WNuEw=="),
                StringDecoder.Decode(""),
                ex.Message);
        }
    }

    /// <summary>
    /// Derives a 16-byte key by HKDF-SHA256 from the shared secret and stores the CcmCipher.Encrypt
    /// result under that key as the resume MIC. Exceptions are logged and leave the MIC null.
    /// </summary>
    private void DeriveResumeMic(byte[] sharedSecret)
    {
        try
        {
            byte[] info = System.Text.Encoding.UTF8.GetBytes(StringDecoder.Decode(""));
            // The salt is the 32-byte initiator random followed by the resumption id, so its
            // length is 32 plus the id length.
            this.SetHkdfSalt(this.GetInitiatorRandom().Concat(this.resumptionId).ToArray());

            HkdfBytesGenerator hkdf = new HkdfBytesGenerator(new Sha256Digest());
            hkdf.Init(new HkdfParameters(sharedSecret, this.GetHkdfSalt(), info));
            byte[] resumeKey = new byte[16];
            hkdf.GenerateBytes(resumeKey, 0, 16);

            var nonce = Array.Empty<byte>();
            var aad = Array.Empty<byte>();
            byte[] ptext = System.Text.Encoding.UTF8.GetBytes(StringDecoder.Decode("pvdgalA4mB2o/Gd7SziYF5PAa3xXNIk1qNE="));
            this.SetResumeMic(CcmCipher.Encrypt(resumeKey, nonce, ptext, aad));
        }
        catch (Exception ex)
        {
            Logger.Error(
                StringDecoder.Decode("rPN6e0crwyuI9WNuEw=="),
                StringDecoder.Decode("pvdgalA4mB2o/Gd7SziYF5PAa3xXNIk1qNE="),
                ex.Message);
        }
    }

    /// <summary>
    /// Each call replaces the stored TLV bytes, and the key pair must be non-null when it runs.
    /// </summary>
    public void BuildTlv(bool withResumption)
    {
        var nodePublicKey = this.GetKeyPair().Public as ECPublicKeyParameters;
        if (withResumption)
        {
            // The resumption form carries context tags 1 to 4 like the plain form, then adds 6
            // (resumption id) and 7 (resume MIC); neither form uses tag 5.
            var resumingSigma1 = new TlvStructure();
            resumingSigma1.Children.Add(new TlvOctetString(this.GetInitiatorRandom(), new TlvTag(TagControl.ContextSpecific, 1)));
            resumingSigma1.Children.Add(new TlvUnsignedInteger(this.sessionId, new TlvTag(TagControl.ContextSpecific, 2)));
            resumingSigma1.Children.Add(new TlvOctetString(this.destinationId, new TlvTag(TagControl.ContextSpecific, 3)));
            resumingSigma1.Children.Add(new TlvOctetString(nodePublicKey.Q.GetEncoded(false), new TlvTag(TagControl.ContextSpecific, 4)));
            resumingSigma1.Children.Add(new TlvOctetString(this.resumptionId, new TlvTag(TagControl.ContextSpecific, 6)));
            resumingSigma1.Children.Add(new TlvOctetString(this.GetResumeMic(), new TlvTag(TagControl.ContextSpecific, 7)));
            this.SetTlvBytes(TlvSerialiser.Serialise(resumingSigma1));
            return;
        }
        var sigma1 = new TlvStructure();
        sigma1.Children.Add(new TlvOctetString(this.GetInitiatorRandom(), new TlvTag(TagControl.ContextSpecific, 1)));
        sigma1.Children.Add(new TlvUnsignedInteger(this.sessionId, new TlvTag(TagControl.ContextSpecific, 2)));
        sigma1.Children.Add(new TlvOctetString(this.destinationId, new TlvTag(TagControl.ContextSpecific, 3)));
        sigma1.Children.Add(new TlvOctetString(nodePublicKey.Q.GetEncoded(false), new TlvTag(TagControl.ContextSpecific, 4)));
        this.SetTlvBytes(TlvSerialiser.Serialise(sigma1));
    }
}
