/*
 * Declares the shared enums for commissioning, pairing, controller, device status, list filter and
 * message severity, along with listener and writer interfaces and small structs that group
 * IntBlock values. MessageFormatter fills a composite format string with arguments, and hands
 * back the raw format when there are no arguments or when they don't fit it. DeviceRegistry holds
 * a single static MainViewModel slot that any code can read or assign.
 */
using System;

namespace midaLio
{
	internal static class MessageFormatter
	{
		/// <summary>
		/// Example: "{0} found" with argument 3 gives "3 found". "{1}" with one argument throws
		/// FormatException, so the caller gets "{1}" unchanged.
		/// </summary>
		internal static string FormatMessage(string format, object[] args)
		{
			// With no arguments there is no formatting pass, so any braces in the text come back
			// literally instead of being parsed.
			if ((args == null) || (args.Length == 0))
			{
				return format;
			}

			try
			{
				return string.Format(format, args);
			}
			catch (FormatException)
			{
				return format;
			}
		}
	}
}

namespace midaLio
{
	public interface IConfigWriter 
	{

		void SetProperty(string name, string value);


	}

	public enum CommissioningState
	{
		Commissionable,
		Commissioning,
		Commissioned,


	}

	public enum PairingState
	{
		OfflineKeyValid,
		OfflineKeyInvalid,
		CloudPaired,
		CloudNotPaired,
		UnlicencedPaired,
		UnlicencedNotPaired,
		StatusUnknown,


	}

	internal static class DeviceRegistry
	{
		/// <summary>
		/// The field is static and unsynchronised, so readers see whatever was assigned last, or
		/// null before any assignment.
		/// </summary>
		public static MainViewModel Current;
	}

	public enum DeviceFilter
	{
		All,
		Commissionable,
		Commissioned,


	}

	internal struct PathTriple
	{
		public IntBlock Primary;
		public IntBlock Secondary;
		public IntBlock Tertiary;


	}
}


namespace midaLio
{
	public enum ControllerType
	{
		Custom,
		CrestronHome,
		Vc4,
		Unselected,


	}
}

namespace midaLio
{
	public delegate void CommissionedDeviceHandler(Zenvatix.Matter.Core.Commissioning.CommissionedDevice device);


	internal struct PathQuad
	{
		public IntBlock Primary;
		public IntBlock Secondary;
		public IntBlock Tertiary;
		public IntBlock Quaternary;


	}

	internal interface IBinaryChannel
	{
		void Process(byte[] data);

		bool Process();


	}
}

namespace midaLio
{
	public enum MessageSeverity
	{
		Info,
		Success,
		Warning,
		Error,


	}

	internal struct PathQuadSet
	{
		public IntBlock Primary;
		public IntBlock Secondary;
		public IntBlock Tertiary;
		public IntBlock Quaternary;


	}
}
