/*
 * A ByteSequence read as an unsigned big-endian integer. The int constructor stores a single byte,
 * while the slice constructor copies any length; GetValue folds the bytes in, most significant
 * first.
 */
using System.Text;

internal sealed class PackedInteger : ByteSequence {
  public PackedInteger(int value) {
    if (value > 255) {
      throw new ArgumentOutOfRangeException(StringDecoder.Decode("p9tPPcOw98/aXGncy6uU3eOqD/OQh/b7droCyz2LtJbqmg=="));
    }
    this.SetBytes(new byte[] { (byte)value });
  }

  public PackedInteger(byte[] source, long offset, int length)
    : base(source, offset, length) {
  }

  public int GetValue() {
    var result = 0;
    foreach (var b in base.GetBytes()) {
      // For example, bytes [0x01, 0x02] give (1 << 8) | 2 = 258.
      result <<= 8;
      result |= b;
    }
    return result;
  }

  public override string ToString() =>
    string.Format(StringDecoder.Decode("8ZgkJyc="), this.GetValue());
}
