/*
 * Abstract read-stream layer that declares digest preparation and retrieval, keyed by algorithm
 * and method. It also declares hooks called when a header block completes and when body bytes
 * arrive. The hooks do nothing here, and subclasses override them to react to parsing progress.
 */
using Serialization.MIME.Exceptions;
using Serialization.MIME.Headers;
using Serialization.MIME.Implementation;
using Serialization.MIME.Parsers;
using Serialization.MIME.Transforms;
using System.Collections.Generic;

namespace Serialization.MIME.Implementation.ReadStream
{
    public abstract class MimeReadStream00 : HeaderedInternetReadStream
    {
        public abstract void PrepareDigest(string algorithm, string method);

        public abstract byte[] GetDigest(string algorithm, string method);

        protected virtual void OnHeaderCompleted(IEnumerable<IMimeHeader> headers)
        {
        }

        protected virtual void OnMessageBodyContent(byte[] buffer, int offset, int length)
        {
        }

        public abstract int NestingLevel { get; }
    }
}
