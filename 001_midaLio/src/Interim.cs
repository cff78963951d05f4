// INTERIM: placeholders until the Matter page and the QR onboarding (issue 10) come into the build.
namespace midaLio
{
    public sealed class MatterViewModel : IDisposable { public void Dispose() { } }
    // The onboarding window and its parts, with the members the Matter page calls.
    public sealed class CommissioningViewModel
    {
        public CommissioningViewModel(PairingRequestQueue discovery, Func<PhoneScanner> phoneScannerFactory, int selectedTab = 0) { }
    }

    public sealed class OnboardingWindow : System.Windows.Window
    {
        public OnboardingWindow(CommissioningViewModel model) { DataContext = model; }
    }

    public sealed class PhoneScanner : IDisposable
    {
        public PhoneScanner(ProvisioningServer server, string url) { }
        public static PhoneScanner OnPropertyChanged(string message) => null;
        public void Dispose() { }
    }

    public sealed class ProvisioningServer : IDisposable
    {
        public ProvisioningServer(PairingRequestQueue discovery, IWifiProvider wifi) { }
        public int Port => 0;
        public string GetSessionPath() => string.Empty;
        public bool IsListening() => false;
        public void AddConnected(EventHandler handler) { }
        public void Dispose() { }
    }
}
