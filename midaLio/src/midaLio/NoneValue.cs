/*
 * DisplayNode placeholder that prints a decoded string and equals any other NoneValue, regardless
 * of instance.
 */
namespace midaLio
{
    internal sealed class NoneValue : DisplayNode
    {
        public NoneValue()
        {
        }

        public override string ToString()
        {
            return StringDecoder.Decode("5JZ4Ng==");
        }

        public override bool Equals(DisplayNode other)
        {
            return other is NoneValue;
        }
    }
}
