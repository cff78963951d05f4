/*
 * Incremental SHA-512 built on a 128-byte block buffer. Update tops up a partial block, compresses
 * whole blocks straight from the input, and keeps the tail. WriteHash appends the 0x80 byte, sets
 * N in the final block, and writes the eight state words as 64 bytes. Because WriteHash zeroes the
 * state but leaves the length count, reusing an instance needs Reset. ComputeHmac builds
 * HMAC-SHA-512 on top of this.
 */
using midaLio;

internal sealed class Sha512 {
  private HashState<ulong> state;
  private readonly byte[] buffer;
  private ulong totalLength;

  public Sha512() {
    buffer = new byte[128];
    this.Reset();
  }

  private static readonly byte[] Padding = new byte[1] { (byte)128 };

  public void Reset() {
    Sha512Core.Initialize(out state);
    this.totalLength = 0UL;
  }

  public void Update(ArraySegment<byte> data) {
    if (data.Array == null) {
      throw new ArgumentNullException("data.Array");
    }
    this.Update(data.Array, data.Offset, data.Count);
  }

  public void Update(byte[] data, int offset, int count) {
    // Masking with 127 gives the position inside the current block; for example, a totalLength of
    // 200 gives 72.
    var bufferOffset = (int)this.totalLength & sbyte.MaxValue;
    this.totalLength += (uint)count;
    // 2305843009213693951 is 2^61 - 1 bytes, which keeps the bit count, eight times the byte
    // total, within 64 bits.
    if (this.totalLength >= 2305843009213693951UL) {
      throw new InvalidOperationException(StringDecoder.Decode("b8xSUkdTjyHWgkPjIQ=="));
    }
    // For example, with 100 bytes buffered and 50 arriving, 28 complete the block and get
    // compressed, and 22 continue below.
    if (bufferOffset != 0) {
      var toCopy = Math.Min(128 - bufferOffset, count);
      Buffer.BlockCopy(data, offset, buffer, bufferOffset, toCopy);
      offset += toCopy;
      count -= toCopy;
      bufferOffset += toCopy;
      if (bufferOffset == 128) {
        MessageBlock<ulong> block;
        hp.f(out block, buffer, 0);
        Sha512Core.Compress(out state, ref state, ref block);
        // Zeroing matters because WriteHash reads the whole buffer, and the padding relies on
        // every byte past the tail being zero.
        SecureBytes.ClearBytes(buffer, 0, buffer.Length);
        bufferOffset = 0;
      }
    }
    while (count >= 128) {
      MessageBlock<ulong> block;
      hp.f(out block, data, offset);
      Sha512Core.Compress(out state, ref state, ref block);
      offset += 128;
      count -= 128;
    }
    if (count <= 0) {
      return;
    }
    // bufferOffset is always 0 here: either it started at 0, or the block was filled and reset, or
    // count dropped to 0 and the method returned.
    Buffer.BlockCopy(data, offset, buffer, bufferOffset, count);
  }

  public void WriteHash(ArraySegment<byte> output) {
    if (output.Array == null) {
      throw new ArgumentNullException(StringDecoder.Decode("oo+5xdc9RGe0P2FolQ=="));
    }
    if (output.Count != 64) {
      throw new ArgumentException(StringDecoder.Decode("bseIQ0KY9mBk5EGoHKWiRlVETqBzfeU="));
    }
    // Passing the padding through Update raises totalLength by one, which is why the bit count
    // below subtracts 1.
    this.Update(Padding, 0, Padding.Length);
    MessageBlock<ulong> block;
    hp.f(out block, buffer, 0);
    SecureBytes.ClearBytes(buffer, 0, buffer.Length);
    // More than 112 bytes in the last block, padding byte included, leaves no room for the 16-byte
    // length area. That block is compressed first and the length goes into a fresh zero block. For
    // example, 120 message bytes give 121, which is over 112.
    if (((int)this.totalLength & sbyte.MaxValue) > 112) {
      Sha512Core.Compress(out state, ref state, ref block);
      block = new MessageBlock<ulong>();
    }
    // This is the message length in bits; for example, 3 bytes plus padding give (4 - 1) * 8 = 24.
    block.N = (this.totalLength - 1UL) * 8UL;
    Sha512Core.Compress(out state, ref state, ref block);
    hp.f(output.Array, output.Offset, state.f);
    hp.f(output.Array, output.Offset + 8, state.R);
    hp.f(output.Array, output.Offset + 16, state.L);
    hp.f(output.Array, output.Offset + 24, state.M);
    hp.f(output.Array, output.Offset + 32, state.u);
    hp.f(output.Array, output.Offset + 40, state.C);
    hp.f(output.Array, output.Offset + 48, state.c);
    hp.f(output.Array, output.Offset + 56, state.S);
    // Zeroing the state after output leaves nothing of the hash behind in the instance.
    state = new HashState<ulong>();
  }

  public byte[] FinalizeHash() {
    var hash = new byte[64];
    this.WriteHash(new ArraySegment<byte>(hash));
    return hash;
  }

  public static byte[] ComputeHash(byte[] data) => ComputeHashRange(data, 0, data.Length);

  public static byte[] ComputeHashRange(byte[] data, int offset, int count) {
    var hasher = new Sha512();
    hasher.Update(data, offset, count);
    return hasher.FinalizeHash();
  }

  /// <summary>
  /// Keys longer than 128 bytes are first hashed down to 64 bytes, and shorter keys are zero-padded
  /// to 128. Array.Resize allocates a new array, so the caller's key is not modified.
  /// </summary>
  public static byte[] ComputeHmac(byte[] key, byte[] message) {
    const int length = 128;
    var innerPad = new byte[length];
    var outerPad = new byte[length];
    if (key.Length > length) {
      key = Sha512.ComputeHash(key);
    }
    if (key.Length < length) {
      Array.Resize(ref key, length);
    }
    // 0x36 and 0x5C are the HMAC inner and outer pad bytes.
    for (var index = 0; index < length; ++index) {
      innerPad[index] = 54;
      outerPad[index] = 92;
    }
    // key.Length is exactly 128 by this point, so every pad byte gets mixed with a key byte.
    for (var index = 0; index < key.Length; ++index) {
      innerPad[index] ^= key[index];
      outerPad[index] ^= key[index];
    }
    // Computes H(outerPad ‖ H(innerPad ‖ message)).
    return Sha512.ComputeHash(ByteUtils.Concat(outerPad, Sha512.ComputeHash(ByteUtils.Concat(innerPad, message))));
  }
}
