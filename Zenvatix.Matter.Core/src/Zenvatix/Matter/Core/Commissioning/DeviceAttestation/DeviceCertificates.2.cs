/*
 * Retrieves two X.509 certificates and a certification-elements blob from a device over an
 * established session by invoking OperationalCredentials cluster commands. Each private step opens
 * a new exchange and sends an invoke request carrying a TLV structure with one context-tag-0
 * field. It then acknowledges the reply's message counter, encrypting with I2rKey, and decodes the
 * reply with R2iKey. Results land in fields exposed by read-only properties, which stay null until
 * GetDeviceCertificates runs the three steps in order.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zenvatix.Matter.Core.Commissioning.Pase.Status;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Core.Connection.Protocol;
using System;
using System.Threading.Tasks;

namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
    public class DeviceCertificates
    {
        /// <summary>
        /// Supplied once by the constructor; every request reuses the same session keys, connection
        /// and session id.
        /// </summary>
        private readonly PaseResult _paseResult;
        private readonly ExchangeManager _exchangeManager;
        private readonly IConnection _connection;
        private readonly ushort _sessionId;

        /// <summary>
        /// Null until the matching retrieval step succeeds; a failed later step leaves earlier
        /// results in place.
        /// </summary>
        private X509Certificate2 _dacCert;
        private X509Certificate2 _paiCert;
        private CertificationElements _certificationElements;

        public DeviceCertificates(PaseResult paseResult, ExchangeManager exchangeManager, IConnection connection, ushort sessionId)
        {
            _paseResult = paseResult;
            _exchangeManager = exchangeManager;
            _connection = connection;
            _sessionId = sessionId;
        }

        public X509Certificate2 DAC => _dacCert;
        public X509Certificate2 PAI => _paiCert;
        public CertificationElements CertificationElements => _certificationElements;

        /// <summary>
        /// Invokes command 2 with selector value 1; GetPaiCertificate is identical except it sends
        /// selector value 2.
        /// </summary>
        private async Task GetDacCertificate()
        {
            Exchange exchange = _exchangeManager.CreateExchange(_connection);
            TlvStructure parameters = new(new TlvTag(TagControl.ContextSpecific, 1))
            {
                Children = { new TlvUnsignedInteger(1, new TlvTag(TagControl.ContextSpecific, 0)) }
            };
            byte[] command = MessageBuilder.BuildInvokeRequest(_paseResult, exchange, Cluster.OperationalCredentials, 2, parameters);
            MessageFrame response = await exchange.SendRequestAsync(command);

            // Send response to acknowledge message counter
            byte[] ackMsg = MessageBuilder.BuildAck(exchange, _sessionId, BitConverter.ToUInt32(response.MessageCounter, 0),
                0, 0, _paseResult.EncryptionKeys.I2rKey);
            // The ack is sent before the response is decoded, so the device's message is
            // acknowledged even if decoding later throws.
            await exchange.SendRequestAsync(ackMsg, OpCodes.AckNoData);

            InvokeRequestResponse dataRecieved = new(response, _paseResult.EncryptionKeys.R2iKey, true);
            // The response value's bytes are parsed directly as a certificate; the
            // X509Certificate2 constructor throws CryptographicException if they are not a
            // readable certificate.
            byte[] dacCertBytes = TlvConverter.ConvertToByteArray(dataRecieved.GetResponseValue());
            _dacCert = new X509Certificate2(dacCertBytes);
        }

        private async Task GetCertificationElements()
        {
            Exchange exchange = _exchangeManager.CreateExchange(_connection);
            
            // The system random generator fills 32 bytes, which are not sent as they are but fed
            // into Hkdf to derive the 32-byte value actually sent.
            byte[] nonce = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(nonce);

            var hkdf = new Hkdf(nonce);
            byte[] derivedNonce = hkdf.DeriveKey(32, null);

            TlvStructure parameters = new(new TlvTag(TagControl.ContextSpecific, 1))
            {
                Children = { new TlvOctetString(derivedNonce, new TlvTag(TagControl.ContextSpecific, 0)) }
            };
            // Uses command 0, unlike the certificate steps, with the derived value as an octet
            // string in field 0.
            byte[] command = MessageBuilder.BuildInvokeRequest(_paseResult, exchange, Cluster.OperationalCredentials, 0, parameters);
            MessageFrame response = await exchange.SendRequestAsync(command);

            // Send response to acknowledge message counter
            byte[] ackMsg = MessageBuilder.BuildAck(exchange, _sessionId, BitConverter.ToUInt32(response.MessageCounter, 0),
                0, 0, _paseResult.EncryptionKeys.I2rKey);
            await exchange.SendRequestAsync(ackMsg, OpCodes.AckNoData);

            InvokeRequestResponse dataRecieved = new(response, _paseResult.EncryptionKeys.R2iKey, true);
            // Element 0 of the reply struct is re-serialised to bytes and parsed again as TLV,
            // then field 1 is taken. If the parse does not yield a container, the null-forgiving
            // access throws NullReferenceException.
            var responseData = (TlvSerialiser.Deserialise(TlvConverter.ConvertToByteArray(dataRecieved.GetStructResponse().GetTlvElement(0))) as ATlvContainer)!.GetTlvElement(1);
            // Declared nullable; the value is handed to CertificationElements unchecked.
            byte[]? elementsBytes = TlvConverter.ConvertToByteArray(responseData);
            _certificationElements = new CertificationElements(elementsBytes);
        }

        private async Task GetPaiCertificate()
        {
            Exchange exchange = _exchangeManager.CreateExchange(_connection);
            TlvStructure parameters = new(new TlvTag(TagControl.ContextSpecific, 1))
            {
                Children = { new TlvUnsignedInteger(2, new TlvTag(TagControl.ContextSpecific, 0)) }
            };
            byte[] command = MessageBuilder.BuildInvokeRequest(_paseResult, exchange, Cluster.OperationalCredentials, 2, parameters);
            MessageFrame response = await exchange.SendRequestAsync(command);

            // Send response to acknowledge message counter
            byte[] ackMsg = MessageBuilder.BuildAck(exchange, _sessionId, BitConverter.ToUInt32(response.MessageCounter, 0),
                0, 0, _paseResult.EncryptionKeys.I2rKey);
            await exchange.SendRequestAsync(ackMsg, OpCodes.AckNoData);

            InvokeRequestResponse dataRecieved = new(response, _paseResult.EncryptionKeys.R2iKey, true);
            byte[] paiCertBytes = TlvConverter.ConvertToByteArray(dataRecieved.GetResponseValue());
            _paiCert = new X509Certificate2(paiCertBytes);
        }
        
        /// <summary>
        /// Steps run strictly one after another, each awaiting its own exchange, and the first
        /// failure stops the rest.
        /// </summary>
        public async Task GetDeviceCertificates()
        {
            try
            {
                await GetDacCertificate();
                await GetPaiCertificate();
                await GetCertificationElements();
            }
            catch (Exception ex)
            {
                // Any failure becomes a plain Exception whose message appends the inner message
                // after a newline; the original exception is not attached.
                throw new Exception($"Device certificate retrieval failed\n{ex.Message}");
            }
        }
    }
}
