/*
 * A Node for a null value. Any two NullValue instances compare equal, and ToString returns fixed
 * text.
 */
using System.Runtime.CompilerServices;

namespace midaLio
{
	internal sealed class NullValue : Node
	{
		public NullValue()
		{
		}

		public override string ToString()
		{
			return StringCipher.Decode("PyptDw==");
		}

		public override bool Equals(Node other)
		{
			return other is NullValue;
		}
	}
}
