using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.Pase.Messages;

/// <summary>
/// Pake2: the device's SPAKE2+ share pB and its confirmation cB.
/// </summary>
internal class Pake2
{
    public Pake2(byte[] payload)
    {
        var structure = (ATlvContainer)TlvSerialiser.Deserialise(payload);
        PB = TlvConverter.ConvertToByteArray(structure.GetTlvElement(1));
        CB = TlvConverter.ConvertToByteArray(structure.GetTlvElement(2));
    }

    public byte[] PB { get; }

    public byte[] CB { get; }
}
