namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
    /// <summary>
    /// The Matter attributes of an attestation certificate's subject.
    /// </summary>
    internal static class Oid
    {
        public const string MattrVID = "1.3.6.1.4.1.37244.2.1";
        public const string MattrPID = "1.3.6.1.4.1.37244.2.2";
    }
}
