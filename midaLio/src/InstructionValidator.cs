internal static partial class InstructionValidator {
  /// <summary>
  /// Treats the first payload byte as a bi value. Zero passes, each of the seven listed values
  /// throws ArgumentException, and any other value also passes because the switch has no default.
  /// </summary>
  internal static void Validate(Packet packet) {
    // An empty payload makes this index throw IndexOutOfRangeException before any check runs.
    var continuation = (InstructionValidator.bi)packet.Payload[0];
    if (continuation != 0)
      switch (continuation) {
        case InstructionValidator.bi.ad:
          throw new ArgumentException(StringDecoder.Decode(""));
        case InstructionValidator.bi.ug:
          throw new ArgumentException(StringDecoder.Decode(""));
        case InstructionValidator.bi.bg:
          throw new ArgumentException(StringDecoder.Decode(""));
        case InstructionValidator.bi.af:
          throw new ArgumentException(StringDecoder.Decode(""));
        case InstructionValidator.bi.ae:
          throw new ArgumentException(StringDecoder.Decode(""));
        case InstructionValidator.bi.bf:
          throw new ArgumentException(StringDecoder.Decode(""));
        case InstructionValidator.bi.ah:
          throw new ArgumentException(StringDecoder.Decode(""));
      }
  }
}
