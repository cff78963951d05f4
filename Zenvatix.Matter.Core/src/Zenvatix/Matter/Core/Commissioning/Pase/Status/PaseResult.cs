/*
 * Holds the result of a PASE handshake. The session id becomes ResponderSessionId and the I2rKey
 * comes from the given keys; both also go to the base constructor.
 */
using System;
using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Cryptography;

namespace Zenvatix.Matter.Core.Commissioning.Pase.Status
{
    public class PaseResult : AResult
    {
        public PaseResult(UInt16 sessionId, EncryptionKeys encryptionKeys) : base(sessionId, encryptionKeys)
        {
            ResponderSessionId = sessionId;
            I2rKey = encryptionKeys.I2rKey;
        }

        public UInt16 ResponderSessionId { get; private set; }

        public byte[] I2rKey { get; private set; }

    }
}
