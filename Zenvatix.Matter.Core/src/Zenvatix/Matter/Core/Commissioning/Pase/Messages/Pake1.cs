using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.Pase.Messages;

/// <summary>
/// Pake1: the commissioner's SPAKE2+ share pA.
/// </summary>
internal class Pake1
{
    private readonly byte[] _pA;

    public Pake1(byte[] pA)
    {
        _pA = pA;
    }

    internal byte[] GetTlvBytes()
    {
        return TlvSerialiser.Serialise(new TlvStructure { Children = { new TlvOctetString(_pA, new TlvTag(TagControl.ContextSpecific, 1)) } });
    }
}
