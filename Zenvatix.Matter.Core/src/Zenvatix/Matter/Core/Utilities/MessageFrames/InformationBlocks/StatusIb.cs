/*
 * Holds a StatusCode and a cluster status byte, both publicly settable after construction;
 * ToString passes the two to a decoded format string.
 */
namespace Zenvatix.Matter.Core.Utilities.MessageFrames.InformationBlocks;
using StringDecoder = midaLio.StringDecoder;

public class StatusIb
{
    public StatusCode Status { get; set; }

    public byte ClusterStatus { get; set; }

    public StatusIb(StatusCode status, byte clusterStatus)
    {
        Status = status;
        ClusterStatus = clusterStatus;
    }

    public override string ToString()
    {
        return string.Format(StringDecoder.Decode("suZve1cqzAPR7y54Sy2EWKL+e3xWPJ5YsuZve1cqzAPQ7w=="), Status, ClusterStatus);
    }
}
