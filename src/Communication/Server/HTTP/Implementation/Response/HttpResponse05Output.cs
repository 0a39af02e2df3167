using System;
using System.IO;
using System.Linq;
using System.Web;
using Common;
using Communication.Server.HTTP.Implementation.Server;

namespace Communication.Server.HTTP.Implementation.Response {
    /// <summary>
    /// transfer data
    /// </summary>
    public abstract class HttpResponse05Output : HttpResponse04Content {

        /// <summary>
        /// helper to do lazy output initialization
        /// </summary>
        private readonly Lazy<HttpResponseWriteStream> _outputstream;

        /// <summary>
        /// builder for write stream
        /// </summary>
        public sealed override Stream OutputStream => _outputstream.Value;

        /// <summary>
        /// make new instance
        /// </summary>
        public HttpResponse05Output() {
            // The stream is created on first use, and all writes share the one instance.
            _outputstream = new Lazy<HttpResponseWriteStream>(AcquireOutputStream);
        }

        /// <summary>
        /// create stream object
        /// </summary>
        /// <returns>output stream</returns>
        private HttpResponseWriteStream AcquireOutputStream() {
            return new HttpResponseWriteStream(this);
        }

        /// <summary>
        /// output text
        /// </summary>
        /// <param name="s">text to output</param>
        public sealed override void Write(string s) {
            // Text is always written as UTF-8, whatever the Content-Type says.
            OutputStream.Write(s.ToUTF8());
        }

        /// <summary>
        /// move binary data
        /// </summary>
        /// <param name="buffer">buffer to copy from</param>
        public sealed override void BinaryWrite(byte[] buffer) {
            // The whole array is written; a null buffer is not checked here.
            OutputStream.Write(buffer);
        }
    } // HttpResponse05Output

} // namespace Communication.Server.HTTP.Implementation.Response
