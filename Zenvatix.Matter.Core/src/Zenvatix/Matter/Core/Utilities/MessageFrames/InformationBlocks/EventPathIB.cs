/*
 * Records the endpoint, cluster, event and urgency flag of an event path, all set only through the
 * constructor and printed by ToString.
 */
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames.InformationBlocks;

public class EventPathIB
{
    public ushort Endpoint { get; private set; }

    public Cluster Cluster { get; private set; }

    public uint Event { get; private set; }

    public bool IsUrgent { get; private set; }

    /// <summary>
    /// The eventNumber argument is stored as Event and is separate from EventDataIb.EventNumber,
    /// which that class receives on its own.
    /// </summary>
    public EventPathIB(ushort endpoint, Cluster cluster, uint eventNumber, bool isUrgent)
    {
        Endpoint = endpoint;
        Cluster = cluster;
        Event = eventNumber;
        IsUrgent = isUrgent;
    }

    public override string ToString()
    {
        return $"[EventPath Endpoint={Endpoint}, Cluster={Cluster}, Event={Event}, IsUrgent={IsUrgent}]";
    }
}
