using System.Linq;
using Zenvatix.Matter.Core.Utilities.Clusters;

namespace Zenvatix.Matter.Core.Commissioning.GeneralCommissioning
{
    /// <summary>
    /// An exception returned by a device on the General Commissioning cluster:
    /// its response to the command carried an error, reported as
    /// <see cref="Error"/> rather than as a status that has to be decoded from
    /// the message text.
    /// </summary>
    public class GeneralCommissioningException : CommissioningException
    {
        private readonly GeneralCommissioningError error;

        public GeneralCommissioningException(GeneralCommissioningError error, string command, string debugText)
            : base(command, Message(error, command, debugText))
        {
            this.error = error;
        }

        /// <summary>The failure the device reported.</summary>
        public GeneralCommissioningError Error { get => error; }

        private static string Message(GeneralCommissioningError error, string command, string debugText)
        {
            string message = $"{command}: {error} (status {(byte)error})";
            return string.IsNullOrEmpty(debugText) ? message : message + " - " + debugText;
        }
    }
}
