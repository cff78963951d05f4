// INTERIM: placeholders until the Matter page, the Apple TV page and the updater come into the build.
namespace midaLio
{
    public sealed class MatterViewModel : IDisposable { public void Dispose() { } }
}
