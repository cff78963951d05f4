/*
 * Lists the outcomes of device attestation: Success, or a specific failure in the trust store, the
 * PAI, DAC or PAA certificates, the certificate chain, the attestation signature, elements or
 * nonce, or the certification declaration. Values are implicit, counting up from 0 for Success in
 * declaration order.
 */
using System.Security.Cryptography.X509Certificates;

namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
    public enum AttestationResult
    {
        Success,
        NoTrustStore,
        PaiFormatInvalid,
        DacFormatInvalid,
        PaiVendorIdMismatch,
        DacVendorIdMismatch,
        DacProductIdMismatch,
        AttestationSignatureInvalid,
        PaaNotFound,
        PaaFormatInvalid,
        DacExpired,
        CertificateChainInvalid,
        AttestationElementsMalformed,
        AttestationNonceMismatch,
        CertificationDeclarationMalformed,
        CertificationDeclarationNoKey,
        CertificationDeclarationSignatureInvalid,
        CertificationDeclarationInvalidFormat,
        CertificationDeclarationVendorIdMismatch,
        CertificationDeclarationProductIdMismatch,
        CertificationDeclarationPaaNotAuthorised
    }
}
