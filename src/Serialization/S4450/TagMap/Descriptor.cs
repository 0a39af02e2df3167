using System;
using System.Collections.Generic;
using System.Linq;

namespace Serialization.S4450.TagMap
{
    /// <summary>
    /// A mapped type: its tag within the type set and its elements, in tag order.
    /// </summary>
    public class Descriptor
    {
        public int Tag
        {
            get;
        }

        public Type ContainerType
        {
            get;
        }

        public IReadOnlyList<Element> Elements
        {
            get;
        }

        /// <summary>
        /// The elements by tag, for reading.
        /// </summary>
        public Dictionary<int, Element> Map
        {
            get;
        }

        public Descriptor(Type containertype, int tag, IEnumerable<Element> elements)
        {
            ContainerType = containertype;
            Tag = tag;
            Elements = elements.ToList();
            Map = Elements.ToDictionary(e => e.Tag);
        }
    }
}
