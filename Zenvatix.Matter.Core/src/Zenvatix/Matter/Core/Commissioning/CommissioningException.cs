using System;

namespace Zenvatix.Matter.Core.Commissioning
{
    /// <summary>
    /// A commissioning command that the device answered with an error.
    /// </summary>
    public class CommissioningException : Exception
    {
        public CommissioningException(string command, string message) : base(message)
        {
            Command = command;
        }

        /// <summary>The command the device refused.</summary>
        public string Command { get; }
    }
}
