using Zenvatix.Matter.Core.Utilities;
using Zenvatix.Matter.Core.Utilities.Cryptography;

namespace Zenvatix.Matter.Core.Commissioning.Case.Status;

/// <summary>
/// Holds the result of a CASE handshake: the operational session with a node on this fabric.
/// </summary>
public class CaseResult : AResult
{
    public CaseResult(byte[] sharedSecret, byte[] resumptionId, string fabricIdentifier, ushort responderSessionId, EncryptionKeys encryptionKeys, ulong nodeId)
        : base(responderSessionId, encryptionKeys)
    {
        SharedSecret = sharedSecret;
        ResumptionId = resumptionId;
        FabricIdentifier = fabricIdentifier;
        NodeId = nodeId;
        DestinationNodeId = nodeId;
    }

    /// <summary>The index under which SessionManager keeps the session until it is released.</summary>
    public int SessionIndex { get; internal set; }

    public byte[] SharedSecret { get; }

    public byte[] ResumptionId { get; }

    /// <summary>The node's operational name: compressed fabric id, a dash, the node id.</summary>
    public string FabricIdentifier { get; }

    public ulong NodeId { get; }
}
