/*
 * Reports a general commissioning failure by keeping the GeneralCommissioningError and passing the
 * base class the command plus a message built from a format resource filled with the command, the
 * error value and that error cast to a byte.
 */
using Zenvatix.Matter.Core.Utilities.Clusters;

#nullable enable

namespace Zenvatix.Matter.Core.Commissioning.GeneralCommissioning;

public class GeneralCommissioningException : CommissioningException
{
    private readonly GeneralCommissioningError errorCode;

    public GeneralCommissioningException(GeneralCommissioningError error, string command, string? debugText)
        : base(command, FormatMessage(error, command, debugText))
    {
        errorCode = error;
    }

    public GeneralCommissioningError Error
    {
        get { return errorCode; }
    }

    private static string FormatMessage(GeneralCommissioningError errorCode, string command, string? debugText)
    {
        string message = string.Format(
            Zenvatix.Matter.Core.Str.Client.Commissioning_GeneralCommissioningError_Error,
            command,
            errorCode,
            (byte)errorCode
        );

        // Null or empty debug text adds nothing, so the message then ends without the colon
        // separator.
        if (!string.IsNullOrEmpty(debugText))
        {
            return message + Zenvatix.Matter.Core.Str.Client.Common_Colon + debugText;
        }

        return message;
    }
}
