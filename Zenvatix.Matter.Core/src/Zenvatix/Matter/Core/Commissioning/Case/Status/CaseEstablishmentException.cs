using System;

namespace Zenvatix.Matter.Core.Commissioning.Case.Status;

/// <summary>
/// The responder refused a CASE handshake, or did not answer it.
/// </summary>
public class CaseEstablishmentException : Exception
{
    public CaseEstablishmentException(string message) : base(message)
    {
    }
}
