using System;
using System.Collections.Generic;
using System.Linq;
// ReSharper disable InconsistentNaming

namespace Zenvatix.Matter.Core.Utilities.Serialisation.Tlv
{
    /// <summary>
    /// Provides an abstract class implementation for TlvArray, TlvStruct and TlvList. All three classes contain
    /// children objects.
    /// </summary>
    public abstract class ATlvContainer : ATlvElement
    {
        /// <summary>
        /// Contain zero or more children TlvElements.
        /// </summary>
        private List<ATlvElement> _children;
        
        /// <summary>
        /// Outer type constructor. Invokes the base constructor.
        /// </summary>
        protected ATlvContainer(TlvType type, TlvTag tag) : base(type, tag)
        {
            // Ref: https://github.com/project-chip/connectedhomeip/blob/master/src/lib/core/TLV.h
        
            Children = new List<ATlvElement>();
        }

        /// <summary>
        /// The list of children of this container.
        /// </summary>
        public List<ATlvElement> Children
        {
            get { return _children; }
            private set { _children = value; }
        }
        
        public void Add(ATlvElement element) => Children.Add(element);
        
        /// <summary>
        /// How many children of this element there are.
        /// </summary>
        public int Count => Children.Count;

        /// <summary>
        /// Returns list item by ordinal id.
        /// </summary>
        /// <param name="index">ordinal or index of item.</param>
        public ATlvElement this[int index]
        {
            get
            {
                if (index < 0 || index >= Children.Count)
                    throw new IndexOutOfRangeException($"Tried to get item at index {index} but we have {Children.Count} children");

                return Children[index];
            }
        }

        /// <summary>
        /// Takes a string which represents a tag or a path or tags and returns returns an element from that container
        /// </summary>
        /// <param name="tag">The tag to fetch the TlvElement for</param>
        public ATlvElement this[string tag]
        {
            get
            {
                if (tag.StartsWith("0b8="))
                {
                    tag = tag.Substring(4);
                }

                var firstPath = tag.IndexOf("/");
                if (firstPath > 0)
                {
                    var thisTag = tag.Substring(0, firstPath);
                    var container = this[thisTag] as ATlvContainer;
                    if (container == null)
                        throw new Exception($"Container {thisTag} not found");

                    return container[tag.Substring(firstPath + 1)]; // Exclude the '/' char from the query
                }
                else
                {
                    var tagAsNumber = ulong.Parse(tag);
                    foreach (var item in Children)
                    {
                        if (item.Tag.Identifier == tagAsNumber)
                            return item;
                    }
                    return null;
                }
            }

        }

        /// <summary>
        /// Returns the first TlvElement matching the specified tag. Otherwise returns null.
        /// </summary>
        /// <param name="tag"></param>
        public ATlvElement GetTlvElement(ulong tag)
        {
            return Children
                .FirstOrDefault(item => item.Tag.Identifier == tag);
        }

        /// <summary>
        /// Returns true if a TlvElement matching the specified tag exists.
        /// </summary>
        /// <param name="tag">the tag value required.</param>
        /// <param name="tlvElement">The out field for the tlvObject.</param>
        public bool TryGetTlvElement(ulong tag, out ATlvElement tlvElement)
        {
            tlvElement = Children
                .FirstOrDefault(item => item.Tag.Identifier == tag);

            return tlvElement != null;
        }
    }
}
