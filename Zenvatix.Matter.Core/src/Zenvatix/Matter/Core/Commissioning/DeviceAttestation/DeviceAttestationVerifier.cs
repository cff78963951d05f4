using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using midaLio;

namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
    using StringDecoder = midaLio.StringDecoder;
    /// <summary>
    /// Verifies a device's attestation and produces an <see cref="AttestationVerdict"/>.
    /// </summary>
    public sealed class DeviceAttestationVerifier
    {
        private readonly IAttestationTrustStore _trustStore;

        private static readonly X9ECParameters P256 = ECNamedCurveTable.GetByOid(SecObjectIdentifiers.SecP256r1);

        public DeviceAttestationVerifier(IAttestationTrustStore trustStore)
        {
            _trustStore = trustStore;
        }

        private enum CertificateRole
        {
            Dac,
            Pai,
            Paa
        }

        /// <summary>
        /// Verifies an attestation end-to-end: certificate chain to the PAA, the DAC signature over the attestation elements and challenge, and the
        /// embedded certification declaration. The result names the first failed step.
        /// </summary>
        public async System.Threading.Tasks.Task<AttestationVerdict> VerifyAsync(AttestationEvidence evidence)
        {
            if (evidence == null) throw new ArgumentNullException(nameof(evidence));
            if (_trustStore == null) return Verdict(AttestationResult.NoTrustStore);

            // parses the PAI and DAC certificates and checks their structure for their role
            X509Certificate pai;
            X509Certificate dac;
            if (!ParseCertificate(evidence.Pai, out pai) || !HasValidStructure(pai, CertificateRole.Pai)) return Verdict(AttestationResult.PaiFormatInvalid);
            if (!ParseCertificate(evidence.Dac, out dac) || !HasValidStructure(dac, CertificateRole.Dac)) return Verdict(AttestationResult.DacFormatInvalid);

            // reads the vendor and product IDs from the DAC subject (both required) and from the PAI (vendor ID required)
            DeviceIdentifiers dacInfo;
            DeviceIdentifiers paiInfo;
            if (!DeviceIdentifiers.TryParse(dac, out dacInfo) || !dacInfo.GetVendorId().HasValue || !dacInfo.GetProductId().HasValue) return Verdict(AttestationResult.DacFormatInvalid);
            if (!DeviceIdentifiers.TryParse(pai, out paiInfo) || !paiInfo.GetVendorId().HasValue) return Verdict(AttestationResult.PaiFormatInvalid);

            // the DAC must carry the PAI's vendor ID, and its product ID where the PAI carries one
            if (dacInfo.GetVendorId() != paiInfo.GetVendorId()) return Verdict(AttestationResult.DacVendorIdMismatch);
            if (paiInfo.GetProductId().HasValue && paiInfo.GetProductId() != dacInfo.GetProductId()) return Verdict(AttestationResult.DacProductIdMismatch);
            if (!HasAttestationSignature(dac, evidence)) return Verdict(AttestationResult.AttestationSignatureInvalid);

            // resolves the PAA from the PAI authority key identifier and verifies the certificate chain DAC signed by PAI and PAI signed by PAA
            byte[] paaKeyId = AuthorityKeyIdentifier(pai);
            AttestationTrustAnchor paa = paaKeyId == null ? null : await _trustStore.FindPaaAsync(paaKeyId).ConfigureAwait(false);
            X509Certificate paaCert;
            if (paa == null || !ParseCertificate(paa.Certificate, out paaCert)) return Verdict(AttestationResult.PaaNotFound);
            DeviceIdentifiers paaInfo;
            if (!DeviceIdentifiers.TryParse(paaCert, out paaInfo) || paaInfo.GetProductId().HasValue || !HasValidStructure(paaCert, CertificateRole.Paa)) return Verdict(AttestationResult.PaaFormatInvalid);
            // a PAA carrying a vendor ID must match the PAI's
            if (paaInfo.GetVendorId().HasValue && paaInfo.GetVendorId() != paiInfo.GetVendorId()) return Verdict(AttestationResult.PaiVendorIdMismatch);
            // the DAC must be valid now; the PAI and PAA are checked at the start of the DAC's validity
            if (!dac.IsValidNow) return Verdict(AttestationResult.DacExpired);
            if (!HasValidChain(dac, pai, paaCert, dac.NotBefore)) return Verdict(AttestationResult.CertificateChainInvalid);

            // parses the attestation elements to obtain the certification declaration and nonce
            AttestationElements elements;
            if (!AttestationElements.TryParse(evidence.AttestationElements, out elements)) return Verdict(AttestationResult.AttestationElementsMalformed);
            if (evidence.AttestationNonce == null || !SequenceHelpers.BytesEqual(elements.AttestationNonce, evidence.AttestationNonce)) return Verdict(AttestationResult.AttestationNonceMismatch);

            // verifies the certification declaration and its PAA authorisation
            CertificationOutcome cms = await CheckCmsSignatureAsync(elements.CertificationDeclaration).ConfigureAwait(false);
            if (cms.GetResultCode() != AttestationResult.Success) return Verdict(cms.GetResultCode());

            var check = CheckCertificationDeclaration(cms.GetElements(), dacInfo, paiInfo, paaCert, evidence);
            if (check != AttestationResult.Success) return Verdict(check);

            // Development when the PAA or the declaration signer is a development one, or the declaration names a development device
            bool development = paa.IsDevelopment || cms.GetIsDevelopment() || cms.GetElements().CertificationType == 0;
            return new AttestationVerdict(AttestationResult.Success, development);
        }

        private static AttestationVerdict Verdict(AttestationResult result) => new AttestationVerdict(result, false);

        /// <summary>
        /// Parses a DER-encoded X.509 certificate.
        /// </summary>
        private static bool ParseCertificate(byte[] der, out X509Certificate certificate)
        {
            certificate = null;
            if (der == null || der.Length == 0) return false;
            try
            {
                certificate = new X509CertificateParser().ReadCertificate(der);
                return certificate != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Enforces the Device Attestation X.509 profile: the version and critical extensions for the certificate's <paramref name="role"/>,
        /// an ECDSA with SHA-256 signature algorithm, an ECDSA P-256 key and a subject key identifier.
        /// </summary>
        private static bool HasValidStructure(X509Certificate certificate, CertificateRole role)
        {
            if (certificate.Version != 3 || certificate.SigAlgOid != X9ObjectIdentifiers.ECDsaWithSha256.Id || !HasP256Key(certificate) || SubjectKeyIdentifier(certificate) == null) return false;

            var oids = certificate.GetCriticalExtensionOids();
            if (oids == null || !oids.Contains(X509Extensions.BasicConstraints.Id) || !oids.Contains(X509Extensions.KeyUsage.Id)) return false;

            var usage = certificate.GetKeyUsage();
            if (usage == null) return false;
            int pathLength = certificate.GetBasicConstraints();
            // key usage bits: 0 digitalSignature, 5 keyCertSign, 6 cRLSign
            switch (role)
            {
                case CertificateRole.Dac:
                    return pathLength == -1 && AuthorityKeyIdentifier(certificate) != null && usage[0] && !usage[5] && !usage[6];
                case CertificateRole.Pai:
                    return pathLength == 0 && AuthorityKeyIdentifier(certificate) != null && usage[5] && usage[6];
                default:
                    return pathLength != -1 && usage[5] && usage[6];
            }
        }

        private static bool HasP256Key(X509Certificate certificate)
        {
            try
            {
                var key = certificate.GetPublicKey() as ECPublicKeyParameters;
                return key != null && P256.Curve.Equals(key.Parameters.Curve);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] SubjectKeyIdentifier(X509Certificate certificate)
        {
            var extension = certificate.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
            return extension == null ? null : Org.BouncyCastle.Asn1.X509.SubjectKeyIdentifier.GetInstance(Asn1Object.FromByteArray(extension.GetOctets())).GetKeyIdentifier();
        }

        private static byte[] AuthorityKeyIdentifier(X509Certificate certificate)
        {
            var extension = certificate.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
            return extension == null ? null : Org.BouncyCastle.Asn1.X509.AuthorityKeyIdentifier.GetInstance(Asn1Object.FromByteArray(extension.GetOctets())).GetKeyIdentifier();
        }

        private static bool HasAttestationSignature(X509Certificate dac, AttestationEvidence evidence)
        {
            byte[] signature = evidence.AttestationSignature;
            if (signature == null || signature.Length != 64 || evidence.AttestationElements == null || evidence.AttestationChallenge == null) return false;
            try
            {
                // the DAC signs the concatenation of the attestation elements and the challenge
                byte[] digest = DigestUtilities.CalculateDigest("SHA-256", evidence.AttestationElements.Concat(evidence.AttestationChallenge).ToArray());
                var ecdsa = new ECDsaSigner();
                ecdsa.Init(false, dac.GetPublicKey());
                int half = signature.Length / 2;
                return ecdsa.VerifySignature(digest, new Org.BouncyCastle.Math.BigInteger(1, signature, 0, half), new Org.BouncyCastle.Math.BigInteger(1, signature, half, half));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Verifies the DAC is signed by the PAI, the PAI is signed by the PAA, the PAA is self-signed, and the PAI and PAA are within their validity at
        /// <paramref name="time"/>. The DAC validity is checked separately by the caller.
        /// </summary>
        private static bool HasValidChain(X509Certificate dac, X509Certificate pai, X509Certificate paa, DateTime time)
        {
            return IsSignedBy(dac, pai) && IsSignedBy(pai, paa) && IsSignedBy(paa, paa) && pai.IsValid(time) && paa.IsValid(time);
        }

        private static bool IsSignedBy(X509Certificate certificate, X509Certificate issuer)
        {
            if (!certificate.IssuerDN.Equivalent(issuer.SubjectDN)) return false;
            try
            {
                certificate.Verify(issuer.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Verifies the CMS signature over the encapsulated certification elements with a key the trust store resolves from the signer's subject key
        /// identifier, and parses the certification declaration the CMS carries.
        /// </summary>
        private async System.Threading.Tasks.Task<CertificationOutcome> CheckCmsSignatureAsync(byte[] signedData)
        {
            byte[] content;
            SignerInfo signerInfo;
            // parses the CMS SignedData; version 3, an encapsulated content type of id-data, exactly one signer,
            // signed attributes absent, SHA-256 and ECDSA
            try
            {
                var contentInfo = ContentInfo.GetInstance(Asn1Object.FromByteArray(signedData));
                if (contentInfo.ContentType.Id != CmsObjectIdentifiers.SignedData.Id) return FailedOutcome(AttestationResult.CertificationDeclarationMalformed);
                var cms = SignedData.GetInstance(contentInfo.Content);
                if (cms.SignerInfos.Count != 1 || cms.Version.IntValueExact != 3 || cms.EncapContentInfo.ContentType.Id != CmsObjectIdentifiers.Data.Id) return FailedOutcome(AttestationResult.CertificationDeclarationMalformed);
                signerInfo = SignerInfo.GetInstance(cms.SignerInfos[0]);
                content = (cms.EncapContentInfo.Content as Asn1OctetString)?.GetOctets();
            }
            catch (Exception)
            {
                return FailedOutcome(AttestationResult.CertificationDeclarationMalformed);
            }

            if (content == null || signerInfo.SignedAttrs != null || signerInfo.DigestAlgorithm.Algorithm.Id != StringDecoder.Decode("07w/OQxh2EjPoyA+EmjCS8+mID0MaA==") || signerInfo.SignatureAlgorithm.Algorithm.Id != X9ObjectIdentifiers.ECDsaWithSha256.Id) return FailedOutcome(AttestationResult.CertificationDeclarationMalformed);

            // resolves the signer from its subject key identifier
            byte[] signerId = SubjectKeyIdentifier(signerInfo);
            AttestationTrustAnchor signer = signerId == null ? null : await _trustStore.FindCertificationDeclarationSignerAsync(signerId).ConfigureAwait(false);
            X509Certificate signerCertificate;
            if (signer == null || !ParseCertificate(signer.Certificate, out signerCertificate)) return FailedOutcome(AttestationResult.CertificationDeclarationNoKey);
            if (!VerifyCmsSignature(signerCertificate, content, signerInfo.Signature.GetOctets())) return FailedOutcome(AttestationResult.CertificationDeclarationSignatureInvalid);

            CertificationElements elements;
            if (!CertificationElements.TryParse(content, out elements)) return FailedOutcome(AttestationResult.CertificationDeclarationInvalidFormat);
            var outcome = new CertificationOutcome();
            outcome.SetResultCode(AttestationResult.Success);
            outcome.SetElements(elements);
            outcome.SetIsDevelopment(signer.IsDevelopment);
            return outcome;
        }

        private static CertificationOutcome FailedOutcome(AttestationResult result)
        {
            var outcome = new CertificationOutcome();
            outcome.SetResultCode(result);
            return outcome;
        }

        private static byte[] SubjectKeyIdentifier(SignerInfo signerInfo)
        {
            SignerIdentifier signerId = signerInfo.SignerID;
            if (!signerId.IsTagged) return null;
            return Asn1OctetString.GetInstance(signerId.ID).GetOctets();
        }

        private static bool VerifyCmsSignature(X509Certificate certificate, byte[] data, byte[] signature)
        {
            try
            {
                var signer = SignerUtilities.GetSigner("SHA256withECDSA");
                signer.Init(false, certificate.GetPublicKey());
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(signature);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the certification declaration against the attested VID and PID and the connected DAC, PAI and PAA. Product IDs the certificates do not
        /// carry are not compared.
        /// </summary>
        private static AttestationResult CheckCertificationDeclaration(CertificationElements elements, DeviceIdentifiers dacInfo, DeviceIdentifiers paiInfo, X509Certificate paa, AttestationEvidence evidence)
        {
            // checks the declaration format version, certification type and that the DAC origin carries both or neither of its IDs
            if (elements.FormatVersion != 1 || elements.CertificationType >= 3 || elements.DacOriginVendorId.HasValue != elements.DacOriginProductId.HasValue) return AttestationResult.CertificationDeclarationInvalidFormat;

            // relates the attested identity to the certificates, and applies a PAA restriction
            if (elements.VendorId != evidence.VendorId) return AttestationResult.CertificationDeclarationVendorIdMismatch;
            if (!elements.ProductIds.Contains(evidence.ProductId)) return AttestationResult.CertificationDeclarationProductIdMismatch;
            if (elements.DacOriginVendorId.HasValue)
            {
                if (dacInfo.GetVendorId() != elements.DacOriginVendorId || paiInfo.GetVendorId() != elements.DacOriginVendorId) return AttestationResult.CertificationDeclarationVendorIdMismatch;
                if (dacInfo.GetProductId() != elements.DacOriginProductId || (paiInfo.GetProductId() != null && paiInfo.GetProductId() != elements.DacOriginProductId)) return AttestationResult.CertificationDeclarationProductIdMismatch;
            }
            else
            {
                if (dacInfo.GetVendorId() != elements.VendorId || paiInfo.GetVendorId() != elements.VendorId) return AttestationResult.CertificationDeclarationVendorIdMismatch;
                if (!elements.ProductIds.Contains(dacInfo.GetProductId().Value) || (paiInfo.GetProductId() != null && !elements.ProductIds.Contains(paiInfo.GetProductId().Value))) return AttestationResult.CertificationDeclarationProductIdMismatch;
            }
            if (elements.AuthorisedPaaList != null)
            {
                byte[] subjectKeyId = SubjectKeyIdentifier(paa);
                if (!elements.AuthorisedPaaList.Any(k => SequenceHelpers.BytesEqual(k, subjectKeyId))) return AttestationResult.CertificationDeclarationPaaNotAuthorised;
            }
            return AttestationResult.Success;
        }

        /// <summary>
        /// The vendor and product identifiers a certificate carries in its subject, either as dedicated attributes or as markers in the common name.
        /// </summary>
        private sealed class DeviceIdentifiers
        {
            private ushort? _vendorId;
            private ushort? _productId;

            public ushort? GetVendorId()
            {
                return _vendorId;
            }

            private void SetVendorId(ushort? vendorId)
            {
                _vendorId = vendorId;
            }

            public ushort? GetProductId()
            {
                return _productId;
            }

            private void SetProductId(ushort? productId)
            {
                _productId = productId;
            }

            public static bool TryParse(X509Certificate certificate, out DeviceIdentifiers information)
            {
                information = null;
                var subject = certificate.SubjectDN;
                var names = subject.GetValueList(X509Name.CN);
                ushort? vendorId;
                ushort? productId;
                if (!TryParseAttribute(subject, Oid.MattrVID, names, StringDecoder.Decode("rORnaxg="), out vendorId) || !TryParseAttribute(subject, Oid.MattrPID, names, StringDecoder.Decode("rOJnaxg="), out productId)) return false;
                var identifiers = new DeviceIdentifiers();
                identifiers.SetVendorId(vendorId);
                identifiers.SetProductId(productId);
                information = identifiers;
                return true;
            }

            private static bool TryParseAttribute(X509Name subject, string oid, IList<string> commonNames, string marker, out ushort? value)
            {
                value = null;
                IList<string> values = subject.GetValueList(new DerObjectIdentifier(oid));
                if (values.Count > 1) return false;
                if (values.Count == 1)
                {
                    ushort parsed;
                    if (!TryParseHex(values[0], out parsed)) return false;
                    value = parsed;
                    return true;
                }
                foreach (string name in commonNames)
                {
                    int index = name.IndexOf(marker, StringComparison.Ordinal);
                    if (index >= 0)
                    {
                        index += marker.Length;
                        ushort parsed;
                        if (name.Length < index + 4 || !TryParseHex(name.Substring(index, 4), out parsed)) return false;
                        value = parsed;
                        return true;
                    }
                }
                return true;
            }

            private static bool TryParseHex(string text, out ushort value)
            {
                value = 0;
                return text.Length == 4 && text.All(Uri.IsHexDigit) && ushort.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
        }

        private sealed class CertificationOutcome
        {
            private AttestationResult _resultCode;
            private CertificationElements _elements;
            private bool _isDevelopment;

            public AttestationResult GetResultCode()
            {
                return _resultCode;
            }

            public void SetResultCode(AttestationResult resultCode)
            {
                _resultCode = resultCode;
            }

            public CertificationElements GetElements()
            {
                return _elements;
            }

            public void SetElements(CertificationElements elements)
            {
                _elements = elements;
            }

            public bool GetIsDevelopment()
            {
                return _isDevelopment;
            }

            public void SetIsDevelopment(bool isDevelopment)
            {
                _isDevelopment = isDevelopment;
            }
        }
    }
}
