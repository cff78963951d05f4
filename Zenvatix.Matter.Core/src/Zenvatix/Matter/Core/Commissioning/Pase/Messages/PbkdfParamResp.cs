using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.Pase.Messages;

/// <summary>
/// PBKDFParamResponse: the device's session id and the iterations and salt of its passcode
/// verifier.
/// </summary>
internal class PbkdfParamResp
{
    public PbkdfParamResp(byte[] payload)
    {
        Payload = payload;
        var structure = (ATlvContainer)TlvSerialiser.Deserialise(payload);
        ResponderSessionId = TlvConverter.ConvertToUshort(structure.GetTlvElement(3));
        var parameters = (ATlvContainer)structure.GetTlvElement(4);
        Iterations = TlvConverter.ConvertToUint(parameters.GetTlvElement(1));
        Salt = TlvConverter.ConvertToByteArray(parameters.GetTlvElement(2));
    }

    /// <summary>The TLV bytes as received, hashed into the SPAKE2+ context.</summary>
    public byte[] Payload { get; }

    public ushort ResponderSessionId { get; }

    public uint Iterations { get; }

    public byte[] Salt { get; }
}
