using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Commissioning.Case.Status;
using Zenvatix.Matter.Core.Commissioning.DeviceAttestation;
using Zenvatix.Matter.Core.Commissioning.DeviceInformation;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Management;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// One device's commissioning run: the transport and exchanges it goes over, its sessions, and
    /// what the device told and was given on the way.
    /// </summary>
    public class CommissioningContext : IDisposable
    {
        public CommissioningContext() : this(null)
        {
        }

        /// <summary>A run over an open PASE session, on the given exchanges and connection when it has them.</summary>
        public CommissioningContext(PaseResult paseResult, ExchangeManager exchangeManager = null, IConnection connection = null)
        {
            PaseResult = paseResult;
            ExchangeManager = exchangeManager ?? new ExchangeManager();
            Connection = connection;
        }

        public PaseResult PaseResult { get; set; }

        public CaseResult CaseResult { get; set; }

        public ExchangeManager ExchangeManager { get; }

        public IConnection Connection { get; private set; }

        public CommissioningTransport Transport { get; private set; }

        public DeviceGeneralInformation GeneralInformation { get; set; }

        public DeviceCertificates Certificates { get; set; }

        public AttestationVerdict Attestation { get; set; }

        public NodeOperationalCertificate Noc { get; set; }

        public ulong FabricId { get; set; }

        /// <summary>The device's PASE session id, which the acknowledgements on the session carry.</summary>
        public ushort SessionId => PaseResult?.ResponderSessionId ?? 0;

        public void UseTransport(IConnection connection, CommissioningTransport transport)
        {
            Connection = connection;
            Transport = transport;
        }

        /// <summary>Closes the transport and forgets the sessions on it.</summary>
        public void ReleaseTransports()
        {
            if (Connection == null)
            {
                return;
            }
            SessionManager.ReleaseConnection(Connection);
            Connection.Dispose();
            Connection = null;
        }

        public async Task<DeviceGeneralInformation> ReadGeneralInformationOverPaseAsync()
        {
            var information = new DeviceGeneralInformation(PaseResult, ExchangeManager, Connection);
            await information.DeviceGeneralInformationRetriever().ConfigureAwait(false);
            return information;
        }

        /// <summary>The device's DAC and PAI and its signed attestation.</summary>
        public async Task<DeviceCertificates> GetDeviceCertificateAsync()
        {
            var certificates = new DeviceCertificates(PaseResult, ExchangeManager, Connection, SessionId);
            await certificates.GetDeviceCertificates().ConfigureAwait(false);
            return Certificates = certificates;
        }

        /// <summary>The certificate that signs the device's attestation: its DAC.</summary>
        public async Task<X509Certificate2> PopulateAttestationSignerCertificateOverPaseAsync()
        {
            return (Certificates ?? await GetDeviceCertificateAsync().ConfigureAwait(false)).DAC;
        }

        public void Dispose()
        {
            ReleaseTransports();
            ExchangeManager.Dispose();
        }
    }
}
