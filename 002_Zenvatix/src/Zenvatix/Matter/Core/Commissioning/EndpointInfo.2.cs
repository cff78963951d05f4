using System.Collections.Generic;
using Zenvatix.Matter.Core.Utilities.Clusters;

namespace Zenvatix.Matter.Core.Commissioning;

public class EndpointInfo
{
    public EndpointInfo()
    {
    }

    public int              EndpointId   { get; set; }
    public string           EndpointName { get; set; }    // semantic name internal to the application only
    public List<ushort>     DeviceType   { get; set; }
    public List<Cluster>    Clusters     { get; set; } = new();
}
