namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// A container of uniquely tagged members in any order. Can contain nested containers.
    /// </summary>
    public class TlvStructure : ATlvContainer
    {
        public TlvStructure() : this(null)
        {}

        public TlvStructure(TlvTag tag = null) : base(TlvType.Structure, tag ?? new TlvTag(TagControl.Anonymous, 0))
        {}
    }
}
