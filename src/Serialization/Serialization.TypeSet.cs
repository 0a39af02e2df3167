/*
 * Yields the serialization component types: the NBCompact serializer, deserializer and type map
 * builder, the BER type set, an HTML writer, two MIME header helpers, and the S4450 serializer
 * base with two extension classes. The sequence is produced anew on every enumeration.
 */
using Common;
using Serialization.BER;
using Serialization.NBCompact;
using Serialization.S4450;
using System;
using System.Collections.Generic;

namespace Serialization
{
    internal class SerializationComponentTypeSet : ITypeSet
    {
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(NBCompactSerializer);
            yield return typeof(NBCompactDeserializer);
            yield return typeof(NBCompactTypeMapBuilder);

            yield return typeof(BERTypeSet);

            yield return typeof(HTML.BrowserHtmlWriter);

            yield return typeof(MIME.MailHeaderNames);
            yield return typeof(MIME.MimeHeaderFactory);

            yield return typeof(S4450SerializerBase);
            yield return typeof(IS4450SerializerExtensions);
            yield return typeof(BinaryReaderWriterExtensions);
        }
    }
}
