/*
 * Fetches a device's attestation material over an established PASE session: its device attestation
 * certificate, its intermediate certificate, and a signed attestation response to a fresh nonce.
 * Each fetch opens its own exchange, sends an invoke request to the operational credentials
 * cluster, acknowledges the reply and then decrypts the reply's payload. GetDeviceCertificates
 * runs the three fetches in a fixed order and fills the public properties. ToEvidence then bundles
 * those properties with the challenge and vendor and product IDs that the caller supplies.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Connection.Protocol;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
    public class DeviceCertificates
    {
        private readonly PaseResult paseResult;
        private readonly ExchangeManager exchangeManager;
        private readonly IConnection connection;
        /// <summary>
        /// Used only when building acknowledgements; the invoke requests take their session data
        /// from paseResult instead.
        /// </summary>
        private readonly ushort sessionId;

        public DeviceCertificates(PaseResult paseResult, ExchangeManager exchangeManager, IConnection connection, ushort sessionId)
        {
            this.paseResult = paseResult;
            this.exchangeManager = exchangeManager;
            this.connection = connection;
            this.sessionId = sessionId;
        }

        /// <summary>The PASE session's exchanges and transport, which the operational credentials go over too.</summary>
        public ExchangeManager ExchangeManager => exchangeManager;
        public IConnection Connection => connection;

        /// <summary>
        /// These five properties stay null until the matching fetch in GetDeviceCertificates
        /// succeeds.
        /// </summary>
        public X509Certificate2 DAC { get; private set; }
        public X509Certificate2 PAI { get; private set; }
        public byte[] AttestationNonce { get; private set; }
        public byte[] AttestationElements { get; private set; }
        public byte[] AttestationSignature { get; private set; }

        /// <summary>
        /// If a step throws, the later steps are skipped, but properties set by earlier steps keep
        /// their values. The rethrow keeps only the original message, not its type, stack trace or
        /// inner exception.
        /// </summary>
        public async Task GetDeviceCertificates()
        {
            try
            {
                await GetDeviceCertificate();
                await GetDeviceIntermediateCertificate();
                await GetAttestation();
            }
            catch (Exception exception)
            {
                throw new Exception("Could not retrieve certificates from device: " + exception.Message);
            }
        }

        private async Task GetDeviceCertificate()
        {
            var exchange = exchangeManager.CreateExchange(connection);

            var certRequestParams = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1))
            {
                Children =
                {
                    new TlvUnsignedInteger(1, new TlvTag(TagControl.ContextSpecific, 0)) // 1 for DAC, 2 for PAI
                }
            };

            var requestFrame = MessageBuilder.BuildInvokeRequest(paseResult, exchange, Cluster.OperationalCredentials, 2, certRequestParams);

            var certResponse = await exchange.SendRequestAsync(requestFrame);
            // The ack carries the first four bytes of the response's message counter, read with
            // BitConverter in machine byte order. It is encrypted with the initiator-to-responder
            // key because it is outgoing, while the reply itself is decrypted further down with
            // the responder-to-initiator key.
            var ackFrame = MessageBuilder.BuildAck(exchange, sessionId, BitConverter.ToUInt32(certResponse.MessageCounter, 0), 0, 0, paseResult.EncryptionKeys.I2rKey);

            // The acknowledgement is sent before the reply is decoded, so it still goes out if
            // decoding then fails.
            await exchange.SendRequestAsync(ackFrame, OpCodes.AckNoData);

            var imResponse = new InvokeRequestResponse(certResponse, paseResult.EncryptionKeys.R2iKey);
            var tlvResponse = imResponse.GetResponseValue();
            // The TLV value is taken as raw certificate bytes; if they are not a valid
            // certificate, X509Certificate2 throws, and the wrapper in GetDeviceCertificates
            // reports the failure.
            var dac = TlvConverter.ConvertToByteArray(tlvResponse);

            DAC = new X509Certificate2(dac);
        }

        /// <summary>
        /// Same sequence as GetDeviceCertificate; only the requested value is 2 instead of 1.
        /// </summary>
        private async Task GetDeviceIntermediateCertificate()
        {
            var exchange = exchangeManager.CreateExchange(connection);

            var certRequestParams = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1))
            {
                Children =
                {
                    new TlvUnsignedInteger(2, new TlvTag(TagControl.ContextSpecific, 0))
                }
            };

            var requestFrame = MessageBuilder.BuildInvokeRequest(paseResult, exchange, Cluster.OperationalCredentials, 2, certRequestParams);

            var certResponse = await exchange.SendRequestAsync(requestFrame);
            var ackFrame = MessageBuilder.BuildAck(exchange, sessionId, BitConverter.ToUInt32(certResponse.MessageCounter, 0), 0, 0, paseResult.EncryptionKeys.I2rKey);

            await exchange.SendRequestAsync(ackFrame, OpCodes.AckNoData);

            var imResponse = new InvokeRequestResponse(certResponse, paseResult.EncryptionKeys.R2iKey);
            var tlvResponse = imResponse.GetResponseValue();
            var pai = TlvConverter.ConvertToByteArray(tlvResponse);

            PAI = new X509Certificate2(pai);
        }

        private async Task GetAttestation()
        {
            var exchange = exchangeManager.CreateExchange(connection);

            // 32 bytes from the system random generator seed the Drbg, and its 32-byte output,
            // generated with null additional input, becomes the nonce sent to the device.
            var randomBytes = new byte[32];

            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }

            var drbg = new Utilities.Drbg(randomBytes);

            var nonce = drbg.Generate(32, null);

            var attestationRequestParams = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1))
            {
                Children =
                {
                    new TlvOctetString(nonce, new TlvTag(TagControl.ContextSpecific, 0))
                }
            };

            var requestFrame = MessageBuilder.BuildInvokeRequest(paseResult, exchange, Cluster.OperationalCredentials, 0, attestationRequestParams);

            var attestationResponse = await exchange.SendRequestAsync(requestFrame);

            var ackFrame = MessageBuilder.BuildAck(exchange, sessionId, BitConverter.ToUInt32(attestationResponse.MessageCounter, 0), 0, 0, paseResult.EncryptionKeys.I2rKey);

            await exchange.SendRequestAsync(ackFrame, OpCodes.AckNoData);

            var imResponse = new InvokeRequestResponse(attestationResponse, paseResult.EncryptionKeys.R2iKey);
            // Element 0 of the reply struct holds the attestation elements and element 1 the
            // signature. The nonce is stored only after the struct is parsed, so a failed parse
            // leaves AttestationNonce unset.
            var structResponse = imResponse.GetStructResponse();
            AttestationNonce = nonce;
            var elements = TlvConverter.ConvertToByteArray(structResponse.GetTlvElement(0));
            AttestationElements = elements;
            var signature = TlvConverter.ConvertToByteArray(structResponse.GetTlvElement(1));
            AttestationSignature = signature;
        }

        /// <summary>
        /// The null-conditional reads give null certificate bytes instead of throwing when a
        /// certificate was never fetched. The byte arrays are handed over by reference, so later
        /// changes to them show through in the evidence.
        /// </summary>
        public AttestationEvidence ToEvidence(byte[] attestationChallenge, ushort vendorId, ushort productId)
        {
            return new AttestationEvidence
            {
                Dac = DAC?.RawData,
                Pai = PAI?.RawData,
                AttestationElements = this.AttestationElements,
                AttestationSignature = this.AttestationSignature,
                AttestationNonce = this.AttestationNonce,
                AttestationChallenge = attestationChallenge,
                VendorId = vendorId,
                ProductId = productId,
            };
        }
    }
}
