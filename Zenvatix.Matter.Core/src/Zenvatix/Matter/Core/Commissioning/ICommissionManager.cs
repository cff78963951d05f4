/*
 * Declares the commissioning API: a progress callback, the steps it reports, a transport choice,
 * the manager interface and an operational node resolver. The manager commissions over IP from an
 * address, port and passcode, or over BLE from a connected peripheral. The BLE path either
 * installs a NOC only, or also takes network credentials and a resolver that finds an operational
 * node by id within a timeout.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;
using Zenvatix.Matter.Core.Commissioning.Pase;
using Zenvatix.Matter.Core.Discovery;
using Zenvatix.Matter.Core.Pase.Connection.Transport.Btp;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Commissioning
{
    public delegate void CommissioningProgress(CommissioningStep step, string detail);

    public enum CommissioningStep
    {
        /// <summary>
        /// The main steps are numbered 1 to 9, and the terminal states sit apart at 100 and 101.
        /// </summary>
        Connecting = 1,
        SecureSession = 2,
        DeviceInformation = 3,
        Attestation = 4,
        Credentials = 5,
        OperationalSession = 6,
        Finalising = 7,
        ReadingEndpoints = 8,
        AttestationWarning = 9,
        Complete = 100,
        Failed = 101,

        // The IP path's finer steps; they stand outside CommissioningSteps' count.
        PaseHandshake,
        DeviceInfo,
        OperationalCredentials,
        AssigningAddress,
        ComplyingPolicy,
        OperationalCsrRequest,
        InstallRoot,
        PopulateAttestationSignerCertificate,
        InstallNOC,
        CaseHandshake,
        CompletingCommissioning,
        ApprovingSessionKeys,
        EnumeratingEndpoints,
        Finalizing,
        /// <summary>
        /// Done and Completed share the value 100 with Complete, so all three compare equal, and
        /// ToString on that value may give any of the three names.
        /// </summary>
        Done = Complete,
        Completed = Complete
    }

    public enum CommissioningTransport
    {
        /// <summary>
        /// Because Ip is 0, a default CommissioningTransport value means IP.
        /// </summary>
        Ip = 0,
        Ble = 1
    }

    public interface ICommissionManager : IDisposable
    {
        Task<CommissionedDevice> CommissionDeviceAsync(IPAddress ipAddress, ushort port, string passcode);

        Task<BleCommissioningResult> InstallNocOverBleAsync(IBlePeripheral peripheral, string passcode);
        Task<CommissionedDevice> CommissionOverBleAsync(IBlePeripheral peripheral, string passcode,
            ANetworkCredentials credentials, OperationalNodeResolver resolver);
    }

    /// <summary>
    /// Resolves an operational node by its node id within a timeout.
    /// </summary>
    public delegate Task<OperationalNode> OperationalNodeResolver(ulong nodeId, int timeoutMs);
}
