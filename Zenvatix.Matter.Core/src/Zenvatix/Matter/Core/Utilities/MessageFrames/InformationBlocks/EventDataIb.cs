/*
 * Groups an event path, its event number, its priority and its TLV payload container into one
 * record, all fixed at construction.
 */
using Zenvatix.Matter.Core.Utilities.Clusters;
using Zenvatix.Matter.Core.Utilities.Serialisation;
using Zenvatix.Matter.Core.Utilities.Serialisation.Tlv;

namespace Zenvatix.Matter.Core.Utilities.MessageFrames.InformationBlocks;

public class EventDataIb
{
    public EventPathIB Path { get; private set; }

    public ulong EventNumber { get; private set; }

    public EventPriority Priority { get; private set; }

    public ATlvContainer Data { get; private set; }

    public EventDataIb(EventPathIB path, ulong eventNumber, EventPriority priority, ATlvContainer data)
    {
        Path = path;
        EventNumber = eventNumber;
        Priority = priority;
        Data = data;
    }

    /// <summary>
    /// Builds a multi-line string with path, number and priority first, then Data rendered by
    /// TlvPrinter.PrettyPrint, ending with a bracket and a newline.
    /// </summary>
    public override string ToString()
    {
        return $"[EventData Path={Path}, Number={EventNumber}, Priority={Priority},\nData=\n{TlvPrinter.PrettyPrint(Data, 0)}]\n";
    }
}
