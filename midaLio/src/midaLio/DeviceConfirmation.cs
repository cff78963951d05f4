namespace midaLio;

using Zenvatix.Matter.Core.Commissioning;

public sealed class DeviceConfirmation : ObservableBase
{
    private CommissionedDevice? device;
    public CommissionedDevice? Device
    {
        get => this.device;
        set
        {
            if (!object.ReferenceEquals(value, device))
            {
                this.device = value;
                OnPropertyChanged(string.Empty); // FriendlyName will change when the device changes
            }
        }
    }

    
    public string ConfirmationPrompt =>  "Rename " + (this.device?.FriendlyName ?? string.Empty) + " to";
}
