using System.Collections.Generic;

namespace Security.X500
{
    /// <summary>
    /// A set of attribute types and values.
    /// </summary>
    public class RelativeDistinguishedName : List<AttributeTypeAndValue>
    { }
}
