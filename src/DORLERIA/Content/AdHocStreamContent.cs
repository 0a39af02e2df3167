using DORLERIA.Database.Abstract;
using Common;
using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DORLERIA.Content
{
    /// <summary>
    /// Defines adhoc stream content that need not exist within the DORLERIA namespace.
    /// Such content may not be placed into the namespace, nor can the namespace
    /// export it as a flat file, as the underlying stream is unable to provide a
    /// content digest value.
    /// </summary>
    public class AdHocStreamContent : DynamicStreamContent
    {
        /// <summary>
        /// Set to null on close, which makes IsDynamic false and AcquireStream throw.
        /// </summary>
        private Stream _stream; 

        /// <summary>
        /// When true, CloseStream closes the underlying stream; otherwise the caller keeps it open.
        /// </summary>
        private readonly Boolean _owner;

        public override Boolean IsDynamic { get { return !IsInRepository && _stream!=null; } }


        /// <summary>
        /// Stream checks run at construction, so an instance never starts with a null, unseekable
        /// or unavailable stream.
        /// </summary>
        public AdHocStreamContent(Stream stream, Boolean owner = false)
        {
            _stream = ValidateStreamArgument(stream);
            _owner = owner;
        }

        #region Instance
        protected override Boolean Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(AdHocStreamContent));

        public override Boolean ShowEvents => base.ShowEvents || Verbose;

        public override string ToString()
        {
            return $"{GetType().Name}({ID})";
        }
        #endregion

        #region Validation methods
        private Stream ValidateStreamArgument(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException();

            // Seekability is required, presumably so the stream can be rewound for each read.
            if (!stream.CanSeek)
                throw new NotSupportedException($"E2031-12: adhoc stream content [{GetType().Name}] requires a seekable stream, [{stream}] is not.");

            if (stream is IMultiplexStreamSourceCondition sc)
                if (!sc.IsAvailable)
                    throw new InvalidOperationException($"E2521-01: adhoc stream content [{this}] source [{stream}] unavailable.");

            return stream;
        }
        #endregion

        protected override Stream AcquireStream()
        {
            if (_stream == null)
                throw new InvalidOperationException($"E3159-03: adhoc stream-content was closed.");

            return _stream;
        }

        /// <summary>
        /// Safe to call twice; the second call does nothing.
        /// </summary>
        protected override void CloseStream()
        {
            if (_owner)
                _stream?.Close();
            _stream = null;
        }
    }
}
