/*
 * Four overall attestation verdicts, numbered implicitly from 0 for Verified to 3 for Rogue.
 */
using System.Security.Cryptography.X509Certificates;

namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
    public enum DeviceAttestationStatus
    {
        Verified,
        Development,
        Unverified,
        Rogue
    }
}
