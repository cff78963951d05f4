namespace Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

/// <summary>
/// The outcome of FabricManager.ImportFabric.
/// </summary>
public enum FabricImportResult
{
    Invalid,
    AlreadyPending,
    Failed,
    Imported
}
