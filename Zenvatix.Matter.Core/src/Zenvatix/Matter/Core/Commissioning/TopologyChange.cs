/*
 * Records which endpoints appeared and which endpoint ids were removed, with flags for a change
 * and a pending removal. Lists start empty and flags start false.
 */
using System;
using System.Collections.Generic;

namespace Zenvatix.Matter.Core.Commissioning
{
    public class TopologyChange
    {
        public List<EndpointInfo> Endpoints { get; set; } = new();
        public List<UInt16> Removed { get; set; } = new();
        public bool Changed { get; set; } = false;
        public bool PendingRemoval { get; set; } = false;
    }
}
