/*
 * Sends General Commissioning cluster commands over an existing session: arming or clearing the
 * fail-safe timer, reading the device's regulatory location capability, setting the regulatory
 * configuration and signalling that commissioning is complete. Each command builds a TLV structure
 * tagged context-specific 1 with numbered fields and passes it to the inherited InvokeAsync. The
 * arm, set-regulatory and complete commands pass the response to EnsureSuccess, which throws on a
 * non-zero error code. The revert command swallows and logs every failure instead.
 */
using System;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Connection.Exchange;
using Zenvatix.Matter.Core.Pase.Connection.Transport;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.MessageFrames;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;
using Zenvatix.Matter.Shared;
using Zenvatix.Matter.Core.Utilities;
using static midaLio.f;
namespace Zenvatix.Matter.Core.Commissioning.GeneralCommissioning
{
	public class GeneralCommissioningManager : ACommissioningManager
	{
		public GeneralCommissioningManager(AResult sessionResult, ExchangeManager exchangeManager, IConnection connection)
			: base(sessionResult, exchangeManager, connection)
		{
		}
		public async Task ArmFailSafeAsync(ushort expiryLengthSeconds, ulong breadcrumb)
		{
			// Field tag 0 carries the expiry in seconds and tag 1 the breadcrumb.
			TlvStructure structure = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1uL))
			{
				Children = 
				{
					new TlvUnsignedInteger(expiryLengthSeconds, new TlvTag(TagControl.ContextSpecific, 0uL)),
					new TlvUnsignedInteger(breadcrumb, new TlvTag(TagControl.ContextSpecific, 1uL))
				}
			};
			// Command 0 on the cluster; EnsureSuccess throws on failure, so the log line below
			// runs only when the device reports success.
			EnsureSuccess(await InvokeAsync(Cluster.GeneralCommissioning, 0, structure, lo("DrAOV0axrccupAY="), 0, expectsResponse: false).ConfigureAwait(continueOnCapturedContext: false), lo("DrAOV0axrccupAY="));
			Logger.Info(lo(""), lo("DrAOV0axrccupAZQVKGv9w=="), $"Armed fail-safe: {expiryLengthSeconds}s, breadcrumb={breadcrumb}");
		}
		public async Task RevertFailSafeAsync()
		{
			try
			{
				// Same command 0 as ArmFailSafeAsync, but with both expiry and breadcrumb set to
				// 0.
				TlvStructure structure = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1uL))
				{
					Children = 
					{
						new TlvUnsignedInteger(0uL, new TlvTag(TagControl.ContextSpecific, 0uL)),
						new TlvUnsignedInteger(0uL, new TlvTag(TagControl.ContextSpecific, 1uL))
					}
				};
				// The response is not checked here, unlike the arm command.
				await InvokeAsync(Cluster.GeneralCommissioning, 0, structure, lo(""), 0, expectsResponse: false).ConfigureAwait(continueOnCapturedContext: false);
				Logger.Info(lo(""), lo(""), lo(""));
			}
			catch (Exception ex)
			{
				// The exception is logged as a warning with its message and not rethrown, so
				// callers never see a failure from this method.
				Logger.Warning(lo(""), lo(""), lo("") + ex.Message);
			}
		}
		public async Task<RegulatoryLocationType> ReadLocationCapabilityAsync()
		{
			// Reads attribute 3 of the cluster; the reported value is converted to an unsigned
			// integer and narrowed to a byte before the enum cast.
			ReportDataMessage report = await MessageSender.SendStandardReadRequestAsync(_sessionResult, _exchangeManager, _connection, 0, Cluster.GeneralCommissioning, 3u, false).ConfigureAwait(continueOnCapturedContext: false);
			return (RegulatoryLocationType)(byte)TlvConverter.ConvertToUint(report.Data);
		}
		public async Task<RegulatoryLocationType> SetRegulatoryConfigAsync(string countryCode, ulong breadcrumb)
		{
			RegulatoryLocationType capability = await ReadLocationCapabilityAsync().ConfigureAwait(continueOnCapturedContext: false);
			// A device reporting IndoorOutdoor is configured as Indoor; any other capability, for
			// example Outdoor, is sent unchanged.
			RegulatoryLocationType location = ((capability != RegulatoryLocationType.IndoorOutdoor) ? capability : RegulatoryLocationType.Indoor);
			await SetRegulatoryConfigAsync(location, countryCode, breadcrumb).ConfigureAwait(continueOnCapturedContext: false);
			return location;
		}
		public async Task SetRegulatoryConfigAsync(RegulatoryLocationType location, string countryCode, ulong breadcrumb)
		{
			// Field tag 0 is the location as a byte, tag 1 the country code string and tag 2 the
			// breadcrumb.
			TlvStructure fields = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1uL))
			{
				Children = 
				{
					new TlvUnsignedInteger((byte)location, new TlvTag(TagControl.ContextSpecific, 0uL)),
					new TlvUtf8String(countryCode, new TlvTag(TagControl.ContextSpecific, 1uL)),
					new TlvUnsignedInteger(breadcrumb, new TlvTag(TagControl.ContextSpecific, 2uL))
				}
			};
			EnsureSuccess(await InvokeAsync(Cluster.GeneralCommissioning, 2, fields, lo("HKcXQ0K/tPgutgxjXpuu+imrBA=="), 0, expectsResponse: false).ConfigureAwait(continueOnCapturedContext: false), lo("HKcXQ0K/tPgutgxjXpuu+imrBA=="));
			Logger.Info(lo(""), lo("HKcXQ0K/tPgutgxjXpuu+imrBFBUoa/3"), string.Format(lo("HacEZEu5tfs9u0NySLan/SjiEHRT+LX7b7lTbAf34e9+vw=="), location, countryCode));
		}
		public async Task CommissioningCompleteAsync()
		{
			// Command 4 takes no fields, so the structure is left empty.
			TlvStructure fields = new TlvStructure(new TlvTag(TagControl.ContextSpecific, 1uL));
			EnsureSuccess(await InvokeAsync(Cluster.GeneralCommissioning, 4, fields, lo(""), 0, expectsResponse: true).ConfigureAwait(continueOnCapturedContext: false), lo(""));
			Logger.Info(lo(""), lo(""), lo(""));
		}
		private static void EnsureSuccess(ATlvContainer response, string commandName)
		{
			// Tag 0 of the response holds the error code, and 0 means success.
			uint errorCode = TlvConverter.ConvertToUint(response.GetTlvElement(0uL));
			if (errorCode == 0)
			{
				return;
			}
			string debugText = null;
			// The debug text at tag 1 is optional; if it cannot be read, debugText stays null and
			// the error is still thrown with its code.
			try
			{
				debugText = TlvConverter.ConvertToString(response.GetTlvElement(1uL));
			}
			catch (Exception)
			{
			}
			throw new GeneralCommissioningException((GeneralCommissioningError)(byte)errorCode, commandName, debugText);
		}
	}
}
