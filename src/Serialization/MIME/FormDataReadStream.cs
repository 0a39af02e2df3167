using Common;
using System;
using System.IO;

namespace Serialization.MIME
{
    // TARGET PARSING
    //
    // Content-Type: multipart/form-data; boundary=----BOUNDARY123456
    //
    // ------BOUNDARY123456
    // Content-Disposition: form-data; name="t"
    //
    // 2026-03-29T14:52:01.2750000Z
    // ------BOUNDARY123456
    // Content-Disposition: form-data; name="path"
    //
    // /upload/
    // ------BOUNDARY123456
    // Content-Disposition: form-data; name="files[]"; filename="tags.xml"
    //
    // 896
    //
    // <some large 896/AN.. bytes of data>

    public class FormDataReadStream : MimeReadStream
    {
        private readonly Headers.ContentTypeHeader _typeheader;
        private readonly string _boundary;

        /// <summary>
        /// Boundary is obtained from the multipart/form-data header argument.
        /// </summary>
        public FormDataReadStream(Stream input, Headers.ContentTypeHeader header) : base(input)
        {
            _typeheader = header;
            _boundary = header.Boundary ?? throw new ArgumentNullException();
        }

        protected override void OnBeginProcessing()
        {
            // The outermost context is built from the form boundary; the meaning of the final true
            // argument lies in ContextWithBoundary.
            PushContext(new ContextWithBoundary(this, _boundary, true));
        }
    }
}
