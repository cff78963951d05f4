namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
    /// <summary>
    /// What a commissioning run reports when the device's attestation is not accepted.
    /// </summary>
    public static class CommissioningVerdictSummary
    {
        public const string RejectAbortMessage = "Commissioning stopped: the device's attestation was not accepted.";
    }
}
