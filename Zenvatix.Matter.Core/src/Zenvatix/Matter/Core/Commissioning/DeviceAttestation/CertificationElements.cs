/*
 * Parses the TLV-encoded certification elements of a certification declaration into a read-only
 * object. TryParse reads context tags 0 to 8 as required and tags 9 to 11 as optional, storing
 * each through a private setter method. A caller gets either a complete, checked instance or null.
 */
namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
	using System;
	using System.Linq;
	using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

	/// <summary>
	/// Parsed `CertificationElements` TLV — the inner structure embedded in the
	/// CMS-signed Certification Declaration.
	/// </summary>
	public class CertificationElements
	{
		private ushort formatVersion;
		private ushort vendorId;
		/// <summary>
		/// Starts as an empty array rather than null, so ProductIds on a new, unparsed instance can
		/// be enumerated without a null check.
		/// </summary>
		private ushort[] productIds = Array.Empty<ushort>();
		private uint deviceTypeId;
		private string certificateId;
		private byte securityLevel;
		private ushort securityInformation;
		private ushort versionNumber;
		private byte certificationType;
		private ushort? dacOriginVendorId;
		private ushort? dacOriginProductId;
		/// <summary>
		/// Stays null when tag 11 is absent, which differs from an empty array when tag 11 is
		/// present with no children.
		/// </summary>
		private byte[][] authorisedPaaList;

		public CertificationElements() { }

		public ushort FormatVersion
		{
			get { return formatVersion; }
		}


		private void FormatVersionField(ushort value)
		{
			formatVersion = value;
		}


		public ushort VendorId
		{
			get { return vendorId; }
		}


		private void VendorIdField(ushort value)
		{
			vendorId = value;
		}


		public ushort[] ProductIds
		{
			get { return productIds; }
		}


		private void ProductIdsField(ushort[] value)
		{
			productIds = value;
		}


		public uint DeviceTypeId
		{
			get { return deviceTypeId; }
		}


		private void DeviceTypeIdField(uint value)
		{
			deviceTypeId = value;
		}


		public string CertificateId
		{
			get { return certificateId; }
		}


		private void CertificateIdField(string value)
		{
			certificateId = value;
		}


		public byte SecurityLevel
		{
			get { return securityLevel; }
		}


		private void SecurityLevelField(byte value)
		{
			securityLevel = value;
		}


		public ushort SecurityInformation
		{
			get { return securityInformation; }
		}


		private void SecurityInformationField(ushort value)
		{
			securityInformation = value;
		}


		public ushort VersionNumber
		{
			get { return versionNumber; }
		}


		private void VersionNumberField(ushort value)
		{
			versionNumber = value;
		}


		public byte CertificationType
		{
			get { return certificationType; }
		}


		private void CertificationTypeField(byte value)
		{
			certificationType = value;
		}


		/// <summary>
		/// Optional DAC origin vendor ID; null when the field is absent.
		/// </summary>
		public ushort? DacOriginVendorId
		{
			get { return dacOriginVendorId; }
		}


		private void DacOriginVendorIdField(ushort? value)
		{
			dacOriginVendorId = value;
		}


		/// <summary>
		/// Optional DAC origin product ID; null when the field is absent.
		/// </summary>
		public ushort? DacOriginProductId
		{
			get { return dacOriginProductId; }
		}


		private void DacOriginProductIdField(ushort? value)
		{
			dacOriginProductId = value;
		}


		/// <summary>
		/// Optional list of authorised PAA key identifiers (tag 11); null
		/// when the field is absent.
		/// </summary>
		public byte[][] AuthorisedPaaList
		{
			get { return authorisedPaaList; }
		}


		private void AuthorisedPaaListField(byte[][] value)
		{
			authorisedPaaList = value;
		}


		/// <summary>
		/// Parses a `CertificationElements` TLV blob into a structured object.
		/// Returns false if the input is malformed.
		/// </summary>
		public static bool TryParse(byte[] tlv, out CertificationElements elements)
		{
			elements = null;
			try
			{
				// Null input, and a root that is not a container, return false instead of
				// throwing.
				var root = tlv == null ? null : TlvSerialiser.Deserialise(tlv) as ATlvContainer;
				if (root == null)
					return false;

				var parsed = new CertificationElements();

				// Each required tag is checked in turn, and the first missing one ends the parse
				// with false, dropping the partly filled object.
				if (!root.TryGetTlvElement(0, out var scratch))
					return false;
				parsed.FormatVersionField(TlvConverter.ConvertToUshort(scratch));

				if (!root.TryGetTlvElement(1, out scratch))
					return false;
				parsed.VendorIdField(TlvConverter.ConvertToUshort(scratch));

				// Tag 2 must be a container. Each child is converted to a ushort, and a conversion
				// that throws is caught below and gives false.
				if (!root.TryGetTlvElement(2, out scratch) || !(scratch is ATlvContainer productList))
					return false;
				parsed.ProductIdsField(productList.Children.Select(TlvConverter.ConvertToUshort).ToArray());

				if (!root.TryGetTlvElement(3, out scratch))
					return false;
				parsed.DeviceTypeIdField(TlvConverter.ConvertToUint(scratch));

				if (!root.TryGetTlvElement(4, out scratch))
					return false;
				parsed.CertificateIdField(TlvConverter.ConvertToString(scratch));

				if (!root.TryGetTlvElement(5, out scratch))
					return false;
				// The uint is cast to byte with no range check, so in C#'s default unchecked
				// context 300 is stored as 44 (300 - 256).
				parsed.SecurityLevelField((byte)TlvConverter.ConvertToUint(scratch));

				if (!root.TryGetTlvElement(6, out scratch))
					return false;
				parsed.SecurityInformationField(TlvConverter.ConvertToUshort(scratch));

				if (!root.TryGetTlvElement(7, out scratch))
					return false;
				parsed.VersionNumberField(TlvConverter.ConvertToUshort(scratch));

				if (!root.TryGetTlvElement(8, out scratch))
					return false;
				parsed.CertificationTypeField((byte)TlvConverter.ConvertToUint(scratch));

				// Tags 9 and 10 are optional; when they are absent the DAC origin IDs stay null
				// rather than 0.
				if (root.TryGetTlvElement(9, out scratch))
					parsed.DacOriginVendorIdField(TlvConverter.ConvertToUshort(scratch));

				if (root.TryGetTlvElement(10, out scratch))
					parsed.DacOriginProductIdField(TlvConverter.ConvertToUshort(scratch));

				if (root.TryGetTlvElement(11, out scratch))
				{
					// Tag 11 is optional, but if present and not a container the whole parse fails
					// rather than skipping the list.
					if (!(scratch is ATlvContainer paaContainer))
						return false;
					parsed.AuthorisedPaaListField(paaContainer.Children.Select(TlvConverter.ConvertToByteArray).ToArray());
				}

				// A product list that is present but empty is rejected, so ProductIds on a
				// returned instance has at least one entry.
				if (parsed.ProductIds.Length == 0)
					return false;

				elements = parsed;
				return true;
			}
			catch (Exception)
			{
				// Any exception from deserialising or converting is reported as false, with
				// elements still null.
				return false;
			}
		}
	}
}
