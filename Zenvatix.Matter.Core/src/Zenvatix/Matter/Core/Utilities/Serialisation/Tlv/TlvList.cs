using System.Collections.Generic;

namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Contains TLTs with tags. Can contain types inluding containers. A list can have anonymous tags and can be
    /// disambiguted by spec.
    /// </summary>
    public class TlvList : ATlvContainer
    { 
        public TlvList() : this(null)
        {}

        /// <summary>
        /// Lists can have tags and anonymous tags. When using anon tags they must be disambiguted by a spec or structure.
        /// </summary>
        public TlvList(TlvTag tag = null) : base(TlvType.List, tag ?? new TlvTag(TagControl.Anonymous, 0))
        {
            // Ref: https://github.com/project-chip/connectedhomeip/blob/master/src/lib/core/TLV.h
        }
    }
}
