/// <summary>
/// Holds a raw byte array as a DisplayNode, either wrapping a caller's array or copying a slice of
/// one. Equality checks the length first, then compares every byte in order, and the text form
/// formats only the byte count.
/// </summary>
internal class ByteSequence : DisplayNode {
  private byte[] bytes;

  /// <summary>
  /// Stores the given array itself without copying it, so later changes the caller makes to it show
  /// through this node.
  /// </summary>
  public ByteSequence(byte[] bytes) => this.SetBytes(bytes);

  protected ByteSequence() {}

  public ByteSequence(byte[] source, long offset, int length) {
    this.SetBytes(new byte[length]);
    Array.Copy(source, offset, this.GetBytes(), 0L, length);
  }

  public byte[] GetBytes() => bytes;

  public void SetBytes(byte[] value) => bytes = value;

  public override string ToString() =>
    string.Format(StringDecoder.Decode("po3Dnd9gRsL4JuA="), this.GetBytes().Length);

  public override bool Equals(DisplayNode other) {
    if (other is not ByteSequence sequence || this.GetBytes().Length != sequence.GetBytes().Length) {
      return false;
    }
    for (var i = 0; i < this.GetBytes().Length; i++) {
      if (this.GetBytes()[i] != sequence.GetBytes()[i]) {
        return false;
      }
    }
    return true;
  }
}
