// INTERIM: placeholders until the Matter page and the QR onboarding (issue 10) come into the build.
namespace midaLio
{
    public sealed class MatterViewModel : IDisposable { public void Dispose() { } }
}
