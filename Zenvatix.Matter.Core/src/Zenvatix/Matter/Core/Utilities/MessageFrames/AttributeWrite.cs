/*
 * Holds one attribute write target and its TLV value; every property is set only by the
 * constructor, and IsListAppend is false unless passed.
 */
using Zenvatix.Matter.Core.Utilities.Serialisation;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames;

public class AttributeWrite
{
    public ushort EndpointId { get; private set; }

    public uint ClusterId { get; private set; }

    public uint AttributeId { get; private set; }

    public ATlvElement Value { get; private set; }

    public bool IsListAppend { get; private set; }

    public AttributeWrite(ushort endpointId, uint clusterId, uint attributeId, ATlvElement value, bool isListAppend = false)
    {
        EndpointId = endpointId;
        ClusterId = clusterId;
        AttributeId = attributeId;
        Value = value;
        IsListAppend = isListAppend;
    }
}
