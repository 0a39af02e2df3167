/*
 * Binary log content, kept as a byte array so that the serializer writes it as a binary element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common.Logging
{
    public class LogMessageBinaryContent : LogMessageContent
    {
        public byte[] Data { get; private set; }
        public override object Content => this.Data;

        /// <summary>
        /// Copies the stream from its current position to its end; the stream is neither rewound
        /// nor disposed.
        /// </summary>
        public LogMessageBinaryContent(Stream content, string contenttype = "application/octet-stream")
            : base(contenttype)
        {
            var ms = new MemoryStream();
            content.CopyTo(ms);
            this.Data = ms.ToArray();
        }

        /// <summary>
        /// Stores the caller's array itself, so later changes to that array show in the log
        /// content.
        /// </summary>
        public LogMessageBinaryContent(byte[] data, string contenttype = "application/octet-stream")
            : base(contenttype)
        {
            this.Data = data;
        }
    }
}
