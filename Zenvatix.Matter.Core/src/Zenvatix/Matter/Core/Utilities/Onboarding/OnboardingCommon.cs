/*
 * SetupFlow holds a two-bit value, while DiscoveryCapability members combine as flags; for
 * example, Ble | OnNetwork is 0b00000110.
 */
namespace Zenvatix.Matter.Core.Utilities.Onboarding;

public enum SetupFlow : byte
{
    Standard = 0b00,
    UserActionRequired = 0b01,
    Custom = 0b10,
}

[Flags]
public enum DiscoveryCapability : byte
{
    None = 0b00000000,
    SoftAccessPoint = 0b00000001,
    Ble = 0b00000010,
    OnNetwork = 0b00000100,
    WiFiPublicActionFrame = 0b00001000,
    Nfc = 0b00010000,
    Thread = 0b00100000,
}
