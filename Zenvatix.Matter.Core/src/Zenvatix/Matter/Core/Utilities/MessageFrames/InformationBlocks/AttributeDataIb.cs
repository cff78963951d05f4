/*
 * Carries an endpoint, a Cluster, a 16-bit attribute id and a TLV element as one record, each
 * assigned once in the constructor and settable only privately.
 */
using System;
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames.InformationBlocks;

public class AttributeDataIb
{
    public ushort Endpoint { get; private set; }

    public Cluster Cluster { get; private set; }

    public ushort Attribute { get; private set; }

    public ATlvElement Data { get; private set; }

    public AttributeDataIb(ushort endpoint, Cluster cluster, ushort attribute, ATlvElement data)
    {
        Endpoint = endpoint;
        Cluster = cluster;
        Attribute = attribute;
        Data = data;
    }
}
