using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

/// <summary>
/// A Matter operational certificate: an X.509 certificate with a P-256 key, signed with
/// ECDSA-SHA256, that goes on the wire in its Matter TLV form. Holds what issuing, encoding and checking need.
/// </summary>
public abstract class Certificate
{
    // Matter DN attributes: the OID and the context tag that the TLV form gives each.
    internal const string NodeIdOid = "1.3.6.1.4.1.37244.1.1";
    internal const string RcacIdOid = "1.3.6.1.4.1.37244.1.4";
    internal const string FabricIdOid = "1.3.6.1.4.1.37244.1.5";
    private static readonly Dictionary<string, ulong> DnTags = new() { [NodeIdOid] = 17, [RcacIdOid] = 20, [FabricIdOid] = 21 };

    // Matter times count seconds from 2000-01-01 UTC.
    private static readonly DateTime MatterEpoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// An unsigned big-endian value padded to the 32 bytes of a P-256 scalar (r and s of a signature).
    /// </summary>
    protected static byte[] ToUnsignedBigEndian(System.Numerics.BigInteger value)
    {
        byte[] bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        return bytes.Length >= 32 ? bytes : new byte[32 - bytes.Length].Concat(bytes).ToArray();
    }

    internal static AsymmetricCipherKeyPair GenerateKeyPair()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    /// <summary>
    /// A subject or issuer name of Matter identifiers, each written as 16 upper-case hex digits.
    /// </summary>
    internal static X509Name MatterName(params (string Oid, ulong Value)[] attributes)
    {
        return new X509Name(
            attributes.Select(a => new DerObjectIdentifier(a.Oid)).ToList(),
            attributes.Select(a => a.Value.ToString("X16")).ToList());
    }

    internal static ulong ReadId(X509Name name, string oid)
    {
        return Convert.ToUInt64((string)name.GetValueList(new DerObjectIdentifier(oid))[0], 16);
    }

    /// <summary>
    /// Issues a certificate for the public key: a CA (root) that signs certificates, or a node
    /// that signs sessions, valid from now for ten years.
    /// </summary>
    internal static X509Certificate Issue(X509Name subject, X509Name issuer, AsymmetricKeyParameter publicKey, AsymmetricCipherKeyPair issuerKeys, bool ca)
    {
        var generator = new X509V3CertificateGenerator();
        byte[] serial = new byte[8];
        new SecureRandom().NextBytes(serial);
        serial[0] &= 0x7F;
        // Whole seconds, as the TLV form keeps them.
        DateTime notBefore = MatterEpoch.AddSeconds((long)(DateTime.UtcNow - MatterEpoch).TotalSeconds);
        generator.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(1, serial));
        generator.SetIssuerDN(issuer);
        generator.SetSubjectDN(subject);
        generator.SetNotBefore(notBefore);
        generator.SetNotAfter(notBefore.AddYears(10));
        generator.SetPublicKey(publicKey);
        generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
        generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(ca ? KeyUsage.KeyCertSign | KeyUsage.CrlSign : KeyUsage.DigitalSignature));
        if (!ca)
        {
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_clientAuth, KeyPurposeID.id_kp_serverAuth));
        }
        generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(publicKey));
        generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(new SubjectKeyIdentifierStructure(issuerKeys.Public).GetKeyIdentifier()));
        return generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", issuerKeys.Private));
    }

    /// <summary>
    /// The Matter TLV form of a certificate (Matter Core Specification 6.5): the X.509 fields as
    /// context tags 1-11, names as lists of DN attributes, and the signature as r || s.
    /// </summary>
    public static byte[] ToMatterTlv(X509Certificate certificate)
    {
        TbsCertificateStructure tbs = certificate.CertificateStructure.TbsCertificate;
        var extensions = new TlvList(new TlvTag(TagControl.ContextSpecific, 10));
        foreach (DerObjectIdentifier oid in tbs.Extensions.ExtensionOids)
        {
            Asn1Object value = tbs.Extensions.GetExtension(oid).GetParsedValue();
            if (oid.Equals(X509Extensions.BasicConstraints))
            {
                extensions.Add(new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1)) { Children = { new TlvBoolean(BasicConstraints.GetInstance(value).IsCA(), new TlvTag(TagControl.ContextSpecific, 1)) } });
            }
            else if (oid.Equals(X509Extensions.KeyUsage))
            {
                bool[] usage = certificate.GetKeyUsage();
                extensions.Add(new TlvUnsignedInteger((ulong)Enumerable.Range(0, usage.Length).Where(i => usage[i]).Sum(i => 1 << i), new TlvTag(TagControl.ContextSpecific, 2)));
            }
            else if (oid.Equals(X509Extensions.ExtendedKeyUsage))
            {
                var purposes = new TlvArray(new TlvTag(TagControl.ContextSpecific, 3));
                foreach (DerObjectIdentifier purpose in ExtendedKeyUsage.GetInstance(value).GetAllUsages())
                {
                    purposes.Add(new TlvUnsignedInteger(purpose.Equals(KeyPurposeID.id_kp_serverAuth) ? 1UL : 2UL, new TlvTag(TagControl.Anonymous, 0)));
                }
                extensions.Add(purposes);
            }
            else if (oid.Equals(X509Extensions.SubjectKeyIdentifier))
            {
                extensions.Add(new TlvOctetString(SubjectKeyIdentifier.GetInstance(value).GetKeyIdentifier(), new TlvTag(TagControl.ContextSpecific, 4)));
            }
            else if (oid.Equals(X509Extensions.AuthorityKeyIdentifier))
            {
                extensions.Add(new TlvOctetString(AuthorityKeyIdentifier.GetInstance(value).GetKeyIdentifier(), new TlvTag(TagControl.ContextSpecific, 5)));
            }
        }

        Asn1Sequence signature = Asn1Sequence.GetInstance(certificate.GetSignature());
        var structure = new TlvStructure
        {
            Children =
            {
                new TlvOctetString(certificate.SerialNumber.ToByteArray(), new TlvTag(TagControl.ContextSpecific, 1)),
                new TlvUnsignedInteger(1, new TlvTag(TagControl.ContextSpecific, 2)), // ecdsa-with-SHA256
                ToTlvName(certificate.IssuerDN, 3),
                new TlvUnsignedInteger((ulong)(certificate.NotBefore.ToUniversalTime() - MatterEpoch).TotalSeconds, new TlvTag(TagControl.ContextSpecific, 4)),
                new TlvUnsignedInteger((ulong)(certificate.NotAfter.ToUniversalTime() - MatterEpoch).TotalSeconds, new TlvTag(TagControl.ContextSpecific, 5)),
                ToTlvName(certificate.SubjectDN, 6),
                new TlvUnsignedInteger(1, new TlvTag(TagControl.ContextSpecific, 7)), // EC public key
                new TlvUnsignedInteger(1, new TlvTag(TagControl.ContextSpecific, 8)), // prime256v1
                new TlvOctetString(((ECPublicKeyParameters)certificate.GetPublicKey()).Q.GetEncoded(false), new TlvTag(TagControl.ContextSpecific, 9)),
                extensions,
                new TlvOctetString(signature.Cast<DerInteger>().SelectMany(i => ToUnsignedBigEndian(new System.Numerics.BigInteger(i.Value.ToByteArrayUnsigned(), isUnsigned: true, isBigEndian: true))).ToArray(),
                    new TlvTag(TagControl.ContextSpecific, 11))
            }
        };
        return TlvSerialiser.Serialise(structure);
    }

    /// <summary>
    /// Whether the certificate in its Matter TLV form is signed by the key (an uncompressed P-256
    /// point): the X.509 to-be-signed bytes are rebuilt from the TLV fields, the reverse of ToMatterTlv.
    /// </summary>
    public static bool IsSignedBy(byte[] matterTlv, byte[] issuerKey)
    {
        var fields = (ATlvContainer)TlvSerialiser.Deserialise(matterTlv);
        X509Name Name(ulong tag) => MatterName(((ATlvContainer)fields.GetTlvElement(tag)).Children
            .Select(attribute => (DnTags.Single(dn => dn.Value == attribute.Tag.Identifier).Key, TlvConverter.ConvertToUlong(attribute))).ToArray());
        Time At(ulong tag) => new Time(MatterEpoch.AddSeconds(TlvConverter.ConvertToUlong(fields.GetTlvElement(tag))));
        SubjectPublicKeyInfo Key(byte[] point) => new SubjectPublicKeyInfo(new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, SecObjectIdentifiers.SecP256r1), point);

        var extensions = new X509ExtensionsGenerator();
        foreach (ATlvElement extension in ((ATlvContainer)fields.GetTlvElement(10)).Children)
        {
            switch (extension.Tag.Identifier)
            {
                case 1:
                    extensions.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(TlvConverter.ConvertToBool(((ATlvContainer)extension).GetTlvElement(1))));
                    break;
                case 2:
                    // Bit i of the TLV value is bit i of the X.509 key usage (digitalSignature first).
                    ulong bits = TlvConverter.ConvertToUlong(extension);
                    extensions.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(Enumerable.Range(0, 9).Where(i => (bits >> i & 1) == 1).Sum(i => i < 8 ? 0x80 >> i : 0x8000)));
                    break;
                case 3:
                    var purposes = ((ATlvContainer)extension).Children.Select(p => TlvConverter.ConvertToUlong(p) == 1 ? KeyPurposeID.id_kp_serverAuth : KeyPurposeID.id_kp_clientAuth);
                    extensions.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(purposes.ToArray()));
                    break;
                case 4:
                    extensions.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifier(TlvConverter.ConvertToByteArray(extension)));
                    break;
                case 5:
                    extensions.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(TlvConverter.ConvertToByteArray(extension)));
                    break;
            }
        }

        var tbs = new V3TbsCertificateGenerator();
        tbs.SetSerialNumber(new DerInteger(new Org.BouncyCastle.Math.BigInteger(TlvConverter.ConvertToByteArray(fields.GetTlvElement(1)))));
        tbs.SetSignature(new AlgorithmIdentifier(X9ObjectIdentifiers.ECDsaWithSha256));
        tbs.SetIssuer(Name(3));
        tbs.SetStartDate(At(4));
        tbs.SetEndDate(At(5));
        tbs.SetSubject(Name(6));
        tbs.SetSubjectPublicKeyInfo(Key(TlvConverter.ConvertToByteArray(fields.GetTlvElement(9))));
        tbs.SetExtensions(extensions.Generate());
        byte[] data = tbs.GenerateTbsCertificate().GetDerEncoded();

        // The TLV form keeps the signature as r || s.
        ISigner signer = SignerUtilities.GetSigner("SHA256withPLAIN-ECDSA");
        signer.Init(false, PublicKeyFactory.CreateKey(Key(issuerKey)));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(TlvConverter.ConvertToByteArray(fields.GetTlvElement(11)));
    }

    private static TlvList ToTlvName(X509Name name, ulong tag)
    {
        var list = new TlvList(new TlvTag(TagControl.ContextSpecific, tag));
        var oids = name.GetOidList();
        var values = name.GetValueList();
        for (int i = 0; i < oids.Count; i++)
        {
            list.Add(new TlvUnsignedInteger(Convert.ToUInt64((string)values[i], 16), new TlvTag(TagControl.ContextSpecific, DnTags[oids[i].Id])));
        }
        return list;
    }
}
