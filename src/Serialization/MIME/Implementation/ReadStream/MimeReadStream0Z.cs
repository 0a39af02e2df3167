/*
 * Abstract read-stream level that adds no members to the digesting layer.
 */
using Serialization.MIME.Abstract;
using Serialization.MIME.Parsers;

namespace Serialization.MIME.Implementation.ReadStream
{
    public abstract class MimeReadStream0Z : MimeReadStream03Digesting
    {
    }
}
