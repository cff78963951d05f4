/*
 * Carries device-supplied attestation material as a mutable bag. Every property has a public
 * setter and nothing is checked here, so any array may be null or of any length until a consumer
 * validates it.
 */
namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
	/// <summary>
	/// Bundle of device-supplied attestation data — DAC, PAI, signed
	/// `AttestationElements`, the signature, the nonce, the challenge
	/// and the vendor and product IDs.
	/// </summary>
	public sealed class AttestationEvidence
	{
		private byte[] dac;
		private byte[] pai;
		private byte[] attestationElements;
		private byte[] attestationSignature;
		private byte[] attestationNonce;
		private byte[] attestationChallenge;
		/// <summary>
		/// VendorId and ProductId default to 0 when never set, which looks the same as an explicit
		/// 0.
		/// </summary>
		private ushort vendorId;
		private ushort productId;

		public AttestationEvidence() { }

		public byte[] Dac
		{
			get { return dac; }
			set { dac = value; }
		}


		public byte[] Pai
		{
			get { return pai; }
			set { pai = value; }
		}


		public byte[] AttestationElements
		{
			get { return attestationElements; }
			set { attestationElements = value; }
		}


		public byte[] AttestationSignature
		{
			get { return attestationSignature; }
			set { attestationSignature = value; }
		}


		public byte[] AttestationNonce
		{
			get { return attestationNonce; }
			set { attestationNonce = value; }
		}


		public byte[] AttestationChallenge
		{
			get { return attestationChallenge; }
			set { attestationChallenge = value; }
		}


		public ushort VendorId
		{
			get { return vendorId; }
			set { vendorId = value; }
		}


		public ushort ProductId
		{
			get { return productId; }
			set { productId = value; }
		}
	}
}
