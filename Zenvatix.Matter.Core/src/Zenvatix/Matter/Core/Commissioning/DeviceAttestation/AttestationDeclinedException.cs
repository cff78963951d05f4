namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{

	/// <summary>
	/// Thrown when the operator declines to proceed after an attestation warning.
	/// </summary>
	public sealed class AttestationDeclinedException : System.Exception
	{
		private readonly AttestationVerdict verdict;

		public AttestationDeclinedException(AttestationVerdict verdict)
			: base(System.String.Format(global::StringDecoder.Decode("37nee1p4n4efe34v08opklal4491q6qtt2o8rn4p5p229u202737373p2tqtr5333lk97tqnt2334nqnq"), verdict.Result, verdict.Message))
		{
			this.verdict = verdict;
		}

		public AttestationVerdict Verdict
		{
			get { return verdict; }
		}
	}
}
