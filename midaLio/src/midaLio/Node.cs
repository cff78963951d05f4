/*
 * Abstract base for nodes that must define equality and can print themselves indented.
 */
namespace midaLio
{
    internal abstract class Node : IEquatable<Node>
    {
        public abstract bool Equals(Node? other);

        protected Node()
        {
        }

        public override string ToString()
        {
            return StringCipher.Decode("");
        }

        public virtual string Indent(int depth)
        {
            // Indent(3) returns three spaces followed by ToString().
            return new string(' ', depth) + ToString();
        }
    }
}
