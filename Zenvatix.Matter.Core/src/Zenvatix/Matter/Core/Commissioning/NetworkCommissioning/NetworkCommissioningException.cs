/*
 * Carries the status and optional error value of a failed network commissioning command;
 * BuildMessage is static so the message can be composed inside the base constructor call.
 */
using Zenvatix.Matter.Core.Utilities.Clusters;

namespace Zenvatix.Matter.Core.Commissioning.NetworkCommissioning;

public class NetworkCommissioningException : CommissioningException
{
 private readonly NetworkCommissioningStatus _status;
 private readonly int? _errorValue;

 public NetworkCommissioningException(
  NetworkCommissioningStatus status,
  string command,
  string debugText,
  int? errorValue)
  : base(command, BuildMessage(status, command, debugText, errorValue))
 {
  _status = status;
  _errorValue = errorValue;
 }

 public NetworkCommissioningStatus Status => _status;
 public int? ErrorValue => _errorValue;

 private static string BuildMessage(
  NetworkCommissioningStatus status,
  string command,
  string debugText,
  int? errorValue)
 {
  var message =
   $"Network commissioning command '{command}' failed. " +
   $"NetworkCommissioningStatus={status} (0x{(byte)status:X2})";

  if (errorValue.HasValue)
  {
   // The error value is printed in hex with at least two digits, widening for larger values, e.g.
   // 300 gives 0x12C.
   message += $" NetworkingStatus=0x{errorValue.Value:X2}";
  }

  // Debug text is appended in quotes only when it is non-empty.
  if (!string.IsNullOrEmpty(debugText))
  {
   return message + " DebugText=\"" + debugText + "\"";
  }

  return message;
 }
}
