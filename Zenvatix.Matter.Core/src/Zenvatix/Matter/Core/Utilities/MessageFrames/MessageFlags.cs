namespace Zenvatix.Matter.Core.Utilities.MessageFrames;

/// <summary>
/// These are the low bits of the message flags byte, following the bit layout shown below.
/// </summary>
[Flags]
public enum MessageFlags : byte
{
    None = 0,
    // 0 0 0 0 V S D1 D0
    DSIZ8 = 0x01,
    /// <summary>
    /// Together, DSIZ8 and DSIZ2 form the two-bit destination size field (D1 D0).
    /// </summary>
    DSIZ2 = 0x02,
    S = 0x04,
}
