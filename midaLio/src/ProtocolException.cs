/// <summary>
/// Exception that carries a single-byte error code alongside its message.
/// </summary>
internal sealed class ProtocolException : Exception {
  public byte ErrorCode;

  public ProtocolException(byte errorCode, string message) : base(message) => this.ErrorCode = errorCode;
}
