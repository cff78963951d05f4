/*
 * Abstract base for display nodes; each subclass supplies its own equality, and ToIndentedString
 * puts i spaces before ToString's text.
 */
using System;

namespace midaLio
{
    internal abstract class DisplayNode : IEquatable<DisplayNode>
    {
        public abstract bool Equals(DisplayNode other);

        protected DisplayNode()
        {
        }

        public override string ToString()
        {
            return midaLio.StringDecoder.Decode("5IxgehOksOzPjnE0Dqyk");
        }

        public virtual string ToIndentedString(int i)
        {
            // Example: i = 4 gives four leading spaces; a negative i makes the string constructor
            // throw ArgumentOutOfRangeException.
            return new string(' ', i) + ToString();
        }
    }
}
