using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.Pase.Messages;

/// <summary>
/// Pake3: the commissioner's confirmation cA, which the device checks before it answers with a
/// status report.
/// </summary>
internal class Pake3
{
    private readonly byte[] _cA;

    public Pake3(byte[] cA)
    {
        _cA = cA;
    }

    internal byte[] GetTlvBytes()
    {
        return TlvSerialiser.Serialise(new TlvStructure { Children = { new TlvOctetString(_cA, new TlvTag(TagControl.ContextSpecific, 1)) } });
    }
}
