/*
 * Pairs a StatusIb with an EventDataIb, fixed at construction; ToString embeds each part's own
 * text, and a null part prints as empty.
 */
namespace Zenvatix.Matter.Core.Utilities.MessageFrames.InformationBlocks;

public class EventReportIb
{
    public StatusIb EventStatus { get; private set; }

    public EventDataIb EventData { get; private set; }

    public EventReportIb(StatusIb eventStatus, EventDataIb eventData)
    {
        EventStatus = eventStatus;
        EventData = eventData;
    }

    public override string ToString()
    {
        return $"[EventStatus={EventStatus}, EventData={EventData}]";
    }
}
