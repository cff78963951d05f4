namespace Zenvatix.Matter.Core.Pase.Messages;

/// <summary>
/// Constants for PASE message structures based on Matter specification
/// </summary>
public static class PaseMessageConstants
{
    // Field sizes in bytes
    public const int INITIATOR_RANDOM_LENGTH = 32;
    /// <summary>
    /// Random values are 32 bytes for both sides.
    /// </summary>
    public const int RESPONDER_RANDOM_LENGTH = 32;
    public const int BYTE_SIZE = 1;
    public const int USHORT_SIZE = 2;
    public const int UINT_SIZE = 4;
    /// <summary>
    /// Size of an uncompressed point: 1 prefix byte plus two 32-byte coordinates.
    /// </summary>
    public const int PA_LENGTH = 65;  // Uncompressed public key for SPAKE2+ pA
    public const int PB_LENGTH = 65;  // Uncompressed public key for SPAKE2+ pB
    public const int CA_LENGTH = 32;  // SPAKE2+ confirmation for cA
    public const int CB_LENGTH = 32;  // SPAKE2+ confirmation for cB
    /// <summary>
    /// Salt must be between 16 and 32 bytes, inclusive.
    /// </summary>
    public const int MIN_SALT_LENGTH = 16;  // Minimum salt length from DAC requirements
    public const int MAX_SALT_LENGTH = 32;  // Maximum salt length from DAC requirements

    // Message minimum lengths
    public const int PBKDF_PARAM_REQ_MIN_LENGTH = INITIATOR_RANDOM_LENGTH + USHORT_SIZE + USHORT_SIZE + BYTE_SIZE; // 37 bytes
    /// <summary>
    /// Fixed at 67, which is 32 initiator random + 32 responder random + 2-byte session id + 1
    /// byte.
    /// </summary>
    public const int PBKDF_PARAM_RESP_MIN_LENGTH = 67; // 67 bytes
    /// <summary>
    /// Worked value: 4-byte iteration count + 1 byte = 5.
    /// </summary>
    public const int PBKDF_PARAM_SET_MIN_LENGTH = UINT_SIZE + BYTE_SIZE; // 5 bytes minimum
}
