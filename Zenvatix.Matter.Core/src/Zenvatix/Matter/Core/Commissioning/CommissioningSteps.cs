/*
 * Keeps the fixed eight-step commissioning sequence in a read-only list and maps a step to its
 * 1-based position, to be read against Count.
 */
namespace Zenvatix.Matter.Core.Commissioning
{

	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	/// <summary>
	/// Static ordered list of commissioning steps.
	/// </summary>
	public static class CommissioningSteps
	{
		private static readonly ReadOnlyCollection<CommissioningStep> ordered =
			new ReadOnlyCollection<CommissioningStep>(new List<CommissioningStep>
			{
				CommissioningStep.Connecting,
				CommissioningStep.SecureSession,
				CommissioningStep.DeviceInformation,
				CommissioningStep.Attestation,
				CommissioningStep.Credentials,
				CommissioningStep.OperationalSession,
				CommissioningStep.Finalising,
				CommissioningStep.ReadingEndpoints
			});

		public static ReadOnlyCollection<CommissioningStep> Ordered
		{
			get { return ordered; }
		}

		public static int Count
		{
			get { return ordered.Count; }
		}

		public static int IndexOf(CommissioningStep step)
		{
			if (step == CommissioningStep.AttestationWarning)
				step = CommissioningStep.Attestation;
			// Positions are 1-based, so Connecting gives 1 and ReadingEndpoints gives 8.
			// AttestationWarning is folded into Attestation so both give 4, and any step not in
			// the list gives -1 + 1 = 0.
			return ordered.IndexOf(step) + 1;
		}
	}
}
