using System.IO;
using System.Security.Cryptography;

namespace Security.Streams
{
    /// <summary>
    /// Represent a SHA256 Write DigestStream. 
    /// <code>
    /// using(var dst = new SHA256DigestWriteStream(filestream))
    /// {
    ///     dst.Write(bytes, 0, length); // copy written data on 'filestream'.
    ///     
    ///     string sha256 = dst.ToString(); // get the computed SHA256 of the 'bytes'.
    /// }
    /// </code>
    /// </summary>
    public class SHA256DigestWriteStream : DigestWriteStream
    {
        /// <summary>
        /// The destination defaults to null, for use only as a hasher of written bytes. Each
        /// instance gets its own SHA256 object.
        /// </summary>
        public SHA256DigestWriteStream(Stream destination = null)
            : base(destination, SHA256.Create())
        {
        }
    }
}
