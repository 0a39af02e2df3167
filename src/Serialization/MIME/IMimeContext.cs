/*
 * Contract over one MIME part: its content stream, header sequence and nesting depth. MoveNext
 * advances, and PrepareDigest and GetDigest both take an algorithm and a method name.
 */
using System;
using System.Collections.Generic;

namespace Serialization.MIME
{
    public interface IMimeContext
    {
        System.IO.Stream Content { get; }
        IEnumerable<IMimeHeader> Headers { get; }
        int NestingLevel { get; }

        bool MoveNext();
        void PrepareDigest(String algorithm, String method);
        byte[] GetDigest(String algorithm, String method);
    }
}
