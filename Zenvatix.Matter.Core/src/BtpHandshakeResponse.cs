/// <summary>
/// The fields of a BTP handshake response that BtpFrame.ParseHandshakeResponse reads: the segment size and the
/// window size (the version is checked there).
/// </summary>
internal sealed class BtpHandshakeResponse
{
    private readonly ushort segmentSize;
    private readonly byte windowSize;

    internal BtpHandshakeResponse(byte version, ushort segmentSize, byte windowSize)
    {
        this.segmentSize = segmentSize;
        this.windowSize = windowSize;
    }

    internal ushort GetSegmentSize()
    {
        return this.segmentSize;
    }

    internal byte GetWindowSize()
    {
        return this.windowSize;
    }
}
