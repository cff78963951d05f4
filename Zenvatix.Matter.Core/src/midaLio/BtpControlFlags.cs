/*
 * Internal byte flags for a control field; bits 0x10 and 0x80 have no member.
 */
namespace midaLio;

[Flags]
enum BtpControlFlags : byte
{
    None = 0b00000000,
    Beginning = 0b00000001,
    Continuing = 0b00000010,
    Ending = 0b00000100,
    Acknowledgement = 0b00001000,
    Management = 0b00100000,
    Handshake = 0b01000000
}
