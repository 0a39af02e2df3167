using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Security.Streams
{
    /// <summary>
    /// Represents a SHA256 "Read" DigestStream. 
    /// <code>
    /// using(var source = File.OpenRead(@"filepath"))
    /// using(var dst = new SHA256DigestReadStream(source))
    /// {
    ///     dst.CopyTo(Stream.Null); // same as ReadAll();
    ///     
    ///     string sha256 = dst.ToString(); // get SHA256 computed hash.
    /// }
    /// </code>
    /// </summary>
    public class SHA256DigestReadStream : DigestReadStream
    {
        /// <summary>
        /// Each instance gets its own SHA256 object, so hash state is never shared between streams.
        /// </summary>
        public SHA256DigestReadStream(Stream source)
            : base(source, SHA256.Create())
        {
        }
    }
}
