using System.Security.Cryptography;
using Zenvatix.Matter.Core.Pase.Messages;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.Pase.Messages;

/// <summary>
/// PBKDFParamRequest, the commissioner's first PASE message: its random, its session id and the
/// default passcode id, asking the device for its PBKDF parameters.
/// </summary>
internal class PbkdfParamReq
{
    private readonly byte[] _tlvBytes;

    public PbkdfParamReq(ushort initiatorSessionId)
    {
        var structure = new TlvStructure
        {
            Children =
            {
                new TlvOctetString(RandomNumberGenerator.GetBytes(PaseMessageConstants.INITIATOR_RANDOM_LENGTH), new TlvTag(TagControl.ContextSpecific, 1)),
                new TlvUnsignedInteger(initiatorSessionId, new TlvTag(TagControl.ContextSpecific, 2)),
                // Passcode id 0, the device's default passcode.
                new TlvUnsignedInteger(0, new TlvTag(TagControl.ContextSpecific, 3)),
                // The PBKDF parameters are not yet known.
                new TlvBoolean(false, new TlvTag(TagControl.ContextSpecific, 4))
            }
        };

        // The same bytes are sent and hashed into the SPAKE2+ context.
        _tlvBytes = TlvSerialiser.Serialise(structure);
    }

    internal byte[] GetTlvBytes() => _tlvBytes;
}
