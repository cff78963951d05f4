namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Concrete classes inheriting from it will have the type and tag properties (encapsulating the upper two bits of the
    /// Identifier octet) i.e ElementType and Tag. This class implements encoding to byte[].
    /// </summary>
    public abstract class ATlvElement
    {
        private TlvTag _tag;
        private TlvType _type;
        
        /// <summary>
        /// Base constructor.
        /// </summary>
        protected ATlvElement(TlvType type, TlvTag tag = null)
        {
            Type = type;
            Tag = tag ?? new TlvTag(TagControl.Anonymous, 0);
        }
        
        /// <summary>
        /// The tag of this TLV element. If anonymous, then the TAG_CONTROL unsigned integer is set to 0.
        /// </summary>
        public TlvTag Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        /// <summary>The upper 6 bits of the Identifier octet. This describes the data content.</summary>
        public TlvType Type
        {
            get { return _type; }
            protected set { _type = value; }
        }

        public override string ToString()
        {
            return TlvPrinter.PrettyPrint( this, 0 );
        }
    }
}
