/*
 * Observable holder for a pending MAC address string. Assigning a different value raises one
 * change notification, and assigning an equal string raises none.
 */
using midaLio;
public sealed class NetworkSettings : ObservableBase {
  private string newMacAddr;

  public NetworkSettings() {}

  public string NewMacAddr {
    get => newMacAddr;
    set {
      if (newMacAddr == value) {
        return;
      }
      newMacAddr = value;
      RaisePropertyChanged(StringDecoder.Decode("sllhH2648KuwbGSJLhCjnofkeZ65EycvKA=="));
    }
  }
}
