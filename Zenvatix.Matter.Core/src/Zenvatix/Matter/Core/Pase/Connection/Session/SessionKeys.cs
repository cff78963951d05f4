/*
 * Holds the initiator-to-responder key, the responder-to-initiator key and the attestation
 * challenge as byte arrays, none of which may be null at construction. Clear zeroes each array in
 * place, so any other holder of those same arrays also sees zeros afterwards.
 */
using System;

namespace Zenvatix.Matter.Core.Pase.Connection.Session
{
    public class SessionKeys
    {
        private byte[] i2rKey;
        private byte[] r2iKey;
        private byte[] attestationChallenge;

        public SessionKeys(byte[] I2rKey, byte[] r2iKey, byte[] attestationChallenge)
        {
            this.I2rKey = I2rKey ?? throw new ArgumentNullException(nameof(I2rKey));
            R2iKey = r2iKey ?? throw new ArgumentNullException(nameof(r2iKey));
            AttestationChallenge = attestationChallenge ?? throw new ArgumentNullException(nameof(attestationChallenge));
        }

        public byte[] I2rKey
        {
            get => i2rKey;
            set => i2rKey = value;
        }

        public byte[] R2iKey
        {
            get => r2iKey;
            set => r2iKey = value;
        }

        public byte[] AttestationChallenge
        {
            get => attestationChallenge;
            set => attestationChallenge = value;
        }

        /// <summary>
        /// The null checks cover arrays replaced through the setters, which accept null. The
        /// references are kept, and only their contents become zero.
        /// </summary>
        public void Clear()
        {
            if (I2rKey != null)
            {
                System.Array.Clear(I2rKey, 0, I2rKey.Length);
            }
            if (R2iKey != null)
            {
                System.Array.Clear(R2iKey, 0, R2iKey.Length);
            }
            if (AttestationChallenge != null)
            {
                System.Array.Clear(AttestationChallenge, 0, AttestationChallenge.Length);
            }
        }
    }
}
