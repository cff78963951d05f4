/*
 * Single-bit exchange header flags, combined with bitwise OR.
 */
namespace Zenvatix.Matter.Core.Utilities.MessageFrames;

[Flags]
public enum ExchangeFlags : byte
{
    None = 0x00,
    I = 0x01,
    A = 0x02,
    R = 0x04,
    SX = 0x08,
    V = 0x10,
}
