namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{
	using System;

	/// <summary>
	/// A PAA certificate paired with a flag marking whether it is a
	/// development anchor.
	/// </summary>
	public sealed class AttestationTrustAnchor
	{
		private readonly byte[] certificate;
		private readonly bool isDevelopment;

		public AttestationTrustAnchor(byte[] certificate, bool isDevelopment)
		{
			this.certificate = certificate ?? throw new ArgumentNullException(global::StringDecoder.Decode("38mee1r4n4efe34v08opklal449266tts70q5mp26r2p87n515337267512p65211325livqss54r4n24p7tnp"));
			this.isDevelopment = isDevelopment;
		}


		public byte[] Certificate
		{
			get { return certificate; }
		}


		public bool IsDevelopment
		{
			get { return isDevelopment; }
		}
	}
}
