/*
 * Yields the MIME read stream type as the only member of this type set.
 */
using Common;
using System;
using System.Collections.Generic;

namespace Serialization
{
    internal class MimeSerializationTypeSet : ITypeSet
    {
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(MIME.MimeReadStream);
        }
    }
}
