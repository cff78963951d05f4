/*
 * Looks up trust anchors asynchronously by subject key identifier, with one method for PAA
 * certificates and one for certification declaration signers.
 */
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
    public interface IAttestationTrustStore
    {
        Task<AttestationTrustAnchor> FindPaaAsync(byte[] subjectKeyId);
        Task<AttestationTrustAnchor> FindCertificationDeclarationSignerAsync(byte[] subjectKeyId);
    }
}
