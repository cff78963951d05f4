/*
 * Parses TLV-encoded attestation elements into a read-only object: certification declaration,
 * 32-byte nonce, timestamp and optional firmware information. TryParse fills the fields through
 * private setter methods, so a caller gets either a fully checked instance or null.
 */
namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
	using System;
	using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

	/// <summary>
	/// Parsed `AttestationElements` structure — the TLV blob signed by the
	/// device's DAC.
	/// </summary>
	public sealed class AttestationElements
	{
		private byte[] certificationDeclarationCms;
		private byte[] attestationNonce;
		private uint timestamp;
		private byte[] firmwareInformation;

		public AttestationElements() { }

		public byte[] CertificationDeclaration
		{
			get { return certificationDeclarationCms; }
		}


		private void CertificationDeclarationField(byte[] value)
		{
			certificationDeclarationCms = value;
		}


		public byte[] AttestationNonce
		{
			get { return attestationNonce; }
		}


		private void AttestationNonceField(byte[] value)
		{
			attestationNonce = value;
		}


		public uint Timestamp
		{
			get { return timestamp; }
		}


		private void TimestampField(uint value)
		{
			timestamp = value;
		}


		public byte[] FirmwareInformation
		{
			get { return firmwareInformation; }
		}


		private void FirmwareInformationField(byte[] value)
		{
			firmwareInformation = value;
		}

		/// <summary>
		/// Parses an `AttestationElements` blob into a structured object.
		/// Returns false if the input is malformed.
		/// </summary>
		public static bool TryParse(byte[] tlv, out AttestationElements elements)
		{
			elements = null;
			try
			{
				// Null input, and a root element that is not a container, both return false
				// without throwing.
				var root = tlv == null ? null : TlvSerialiser.Deserialise(tlv) as ATlvContainer;
				if (root == null)
					return false;

				// Tags 1, 2 and 3 are required; if any is missing the parse fails before an object
				// is built.
				if (!root.TryGetTlvElement(1, out var cdElement) || !root.TryGetTlvElement(2, out var nonceElement) || !root.TryGetTlvElement(3, out var timestampElement))
					return false;

				var parsed = new AttestationElements();
				parsed.CertificationDeclarationField(TlvConverter.ConvertToByteArray(cdElement));
				parsed.AttestationNonceField(TlvConverter.ConvertToByteArray(nonceElement));
				parsed.TimestampField(TlvConverter.ConvertToUint(timestampElement));
				// Tag 4 is optional; when it is absent FirmwareInformation stays null.
				if (root.TryGetTlvElement(4, out var firmwareElement))
					parsed.FirmwareInformationField(TlvConverter.ConvertToByteArray(firmwareElement));

				// The nonce must be exactly 32 bytes, so a 16-byte nonce is rejected even when
				// every required tag is present.
				if (parsed.CertificationDeclaration == null || parsed.AttestationNonce == null || parsed.AttestationNonce.Length != 32)
					return false;

				elements = parsed;
				return true;
			}
			catch (Exception)
			{
				// Any exception from deserialising or converting a tag becomes false, and elements
				// is left null.
				return false;
			}
		}
	}
}
