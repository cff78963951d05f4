/*
 * Wraps a single value as a DisplayNode whose text and equality come from that value. Two holders
 * are equal only when they share the same T and their values compare equal.
 */
namespace midaLio
{
    internal sealed class ValueHolder<T> : DisplayNode
    {
        private T _value;

        public ValueHolder(T value)
        {
            SetValue(value);
        }

        public T GetValue()
        {
            return _value;
        }

        public void SetValue(T value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return GetValue().ToString();
        }

        public override bool Equals(DisplayNode other)
        {
            var holder = other as ValueHolder<T>;
            if (holder == null || !holder.GetValue().Equals(GetValue()))
                return false;

            return true;
        }
    }
}
