/*
 * Exposes one commissioned device to a view and builds a confirmation prompt from its friendly
 * name. When no device is set, a fixed fallback text takes the name's place. Replacing the device
 * with a different instance raises a single change notification.
 */
using midaLio;
using Core = Zenvatix.Matter.Core.Commissioning;

public sealed class ConfirmationViewModel : ObservableBase {
  private Core.CommissionedDevice device;

  public ConfirmationViewModel() {}

  public Core.CommissionedDevice Device {
    get => this.device;
    set {
      // This is a reference comparison, so assigning the same instance again raises nothing.
      if ((object)value == this.device) {
        return;
      }
      this.device = value;
      this.RaisePropertyChanged(StringDecoder.Decode("UqjMxIt76aLCu1c18qk="));
    }
  }

  public string ConfirmationPrompt =>
    $"{StringDecoder.Decode("35VvVCSdgOruTTIyWSvURw==")}{this.device?.FriendlyName ?? StringDecoder.Decode("3otxeh6stunJhg==")}{StringDecoder.Decode("34ABWw==")}";
}
