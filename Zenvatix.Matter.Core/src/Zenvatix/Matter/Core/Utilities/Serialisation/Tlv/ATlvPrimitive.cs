namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    public abstract class ATlvPrimitive<T> : ATlvElement
    {
        private T _value;

        protected ATlvPrimitive(T value, TlvType type, TlvTag tag) : base(type, tag)
        {
            Value = value;
        }

        /// <summary>
        /// The value of the TLV element such as bool, int, string etc
        /// </summary>
        public T Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}
