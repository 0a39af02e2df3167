/*
 * Holds what registration found for one class: its type, its application tag and its member
 * elements sorted by context number. GetElement scans the list, returns the first element whose
 * tag is equal and throws if none matches.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Serialization.BER
{
    public class BERTypeDescriptor
    {
        public Type Type;
        public Tag Tag;
        public List<BERElementDescriptor> Elements = new List<BERElementDescriptor>();

        public BERElementDescriptor GetElement(Tag tag)
        {
            BERElementDescriptor element = this.Elements.Where(t => t.Tag.Equals(tag)).FirstOrDefault();

            if (element == null)
            {
                throw new Exception($"tag [{tag}] was not found in element.");
            }

            return element;
        }
    }
}
