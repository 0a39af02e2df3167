using Common;
using System.IO;
using System.Web;

namespace Communication.Server.HTTP.Writers
{
    /// <summary>
    /// Implements a chunked-encoding write stream. This method emits the data as read from the content
    /// stream, for content of unknown size.
    /// </summary>
    public class HttpChunkedWriter
    {
        protected long? ContentLength { get; private set; }
        /// <summary>
        /// Size of the read buffer, and so the largest chunk emitted.
        /// </summary>
        public int ChunkSize = 16384;

        public HttpChunkedWriter()
        {
        }
        public HttpChunkedWriter WithContentLength(long? argument)
        {
            ContentLength = argument;
            return this;
        }

        public void Transfer(HttpResponseBase response, Stream content)
        {
            Stream os = response.OutputStream;

            response.AddHeader("Transfer-Encoding", "chunked");
            byte[] buffer = new byte[ChunkSize];
            byte[] chunk;
            int n;
            // Each chunk is the size in hex, CRLF, the data, then CRLF; e.g. 300 bytes starts with
            // "12C\r\n". The loop ends after writing the zero-size chunk, which closes the body.
            do
            {
                n = content.Read(buffer, 0, buffer.Length);
                chunk = (n.ToString("X") + "\r\n").ToUTF8();
                os.Write(chunk);    // message announces number of bytes in this chunk
                os.Write(buffer, 0, n);
                os.Write("\r\n".ToUTF8());
            } while (0 < n);
        }
    }
}
