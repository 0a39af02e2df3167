/*
 * Writes MIME headers as ASCII 'Name: Value' lines and tracks which headers belong to the current
 * part. WriteHeader queues a WriteHeaderEvent and waits until the handler has run. The handler
 * switches to a Header state through the derived class's SwitchToHeader, records the header there
 * and writes the line. When the state changes from Header to Content, OnStateChanged emits the
 * blank line that ends the header block. The Content state keeps its Header, so Headers still
 * answers while body data is written.
 */
using Common;
using Serialization.MIME.Headers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Serialization.MIME
{
    public abstract class HeaderedInternetWriteStream : InternetWriteStream
    {
        /// <summary>
        /// Switches from content-mode to header-mode
        /// </summary>
        protected abstract void SwitchToHeader();

        /// <summary>
        /// Gets the current header state if in header mode, otherwise throws
        /// </summary>
        protected Header HeaderState => State as Header ?? throw new InvalidOperationException();

        /// <summary>
        /// Gets the current header collection
        /// </summary>
        public IEnumerable<IMimeHeader> Headers
        {
            get
            {
                // In header mode the Header state itself is the collection, and in content mode
                // the headers come from the Header that the Content state was built with; any
                // other state throws.
                if (State is Header h) return h;
                else if (State is Content c) return c.Header;
                throw new InvalidOperationException();
            }
        }

        protected HeaderedInternetWriteStream() : base()
        {
            AddHandler<WriteHeaderEvent>(ProcessWriteHeader);
        }

        public void WriteHeader(IMimeHeader header)
        {
            QueueEvent(new WriteHeaderEvent(header)).WaitAndValidate();
        }

        public void WriteHeader(string name, string value)
        {
            WriteHeader(InternetStream.ParseHeader(name, value));
        }

        public void WriteHeaders(IEnumerable<IMimeHeader> headers)
        {
            foreach (IMimeHeader header in headers)
                WriteHeader(header);
        }

        private void ProcessWriteHeader(WriteHeaderEvent e)
        {
            IMimeHeader header = e.Header;
            // Any failure, including being in the wrong state after SwitchToHeader, is handed to
            // the event through Complete rather than thrown from the handler.
            try
            {
                // ensure/set header state
                SwitchToHeader();

                if(State is Header hh)
                {
                    hh.Add(header);
                    // The header is recorded before its line is written, so a ContentTypeHeader is
                    // already known when content begins. Encoding.ASCII turns non-ASCII characters
                    // into '?', so values must already be encoded, as
                    // HeaderEncoding.EncodeDisplayName does for display names.
                    WriteLine(header.Name + ": " + header.Value);
                }
                else throw new InvalidOperationException($"Cannot write header in state [{State}].");

                e.Complete(null);
            }
            catch (Exception err)
            {
                e.Complete(err);
            }
        }

        public override void WriteObject(object argument)
        {
            // Only InternetHeader objects are accepted, and they are re-parsed from their name and
            // value rather than written as given.
            if (argument is InternetHeader ih)
            {
                WriteHeader(ih.Name, ih.Value);
            }
            else throw new ArgumentException($"E2204-23: MIME write argument [{argument}] was not accepted.");
        }

        /// <summary>
        /// In order for a header state to be a state that new headers can be added to,
        /// it must implement IParentedHeader such that we can reference an unknown Header base-type
        /// </summary>
        protected interface IParentedHeader
        {
            Header Parent { get; }
        }

        protected void WriteLine(string line)
        {
            var b = Encoding.ASCII.GetBytes(line + "\r\n");
            WriteOutput(b, 0, b.Length);
        }

        protected void WriteHeaderTerminator()
        {
            WriteLine(string.Empty);
        }

        protected override void OnStateChanged(InternetStream.StateBase sold, InternetStream.StateBase snew)
        {
            // Base handling runs first; the terminator is written once per switch from Header to
            // Content, and not on other state changes.
            base.OnStateChanged(sold, snew);

            // terminate the header block when switching from headers to content
            if (sold is Header _ && snew is Content _)
                WriteHeaderTerminator();
        }

        protected abstract class Header : InternetStream.StateBase, IEnumerable<IMimeHeader>, IParentedHeader
        {
            public abstract Header Parent { get; }

            private readonly List<IMimeHeader> _headers;
            public Header() : base()
            {
                _headers = new List<IMimeHeader>();
            }
            
            public void Add(IMimeHeader header)
            {
                _headers.Add(header);
                // If several Content-Type headers are added, the last one is kept in ContentType;
                // IsMultipart stays false until one has been added.
                if (header is ContentTypeHeader cth)
                    ContentType = cth;
            }
            public ContentTypeHeader ContentType { get; private set; }
            public bool IsMultipart { get => ContentType != null && ContentType.IsMultiPart; }

            public IEnumerator<IMimeHeader> GetEnumerator() => _headers.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => _headers.GetEnumerator();
            /// <summary>
            /// Appends the hash code as eight hex digits, for example '(0012ABCD)', to tell state
            /// instances apart in log messages.
            /// </summary>
            public override string ToString() => base.ToString() + "(" + GetHashCode().ToString("X8") + ")";
        }

        protected class Content : InternetStream.StateBase
        {
            public readonly Header Header;
            public readonly IMimeTransferEncodingTransform Transform;
            public Content(Header header, IMimeTransferEncodingTransform transform)
                : base()
            {
                // A Content state needs the Header it follows because Headers reads from it; the
                // transfer-encoding transform may be null.
                Header = header ?? throw new ArgumentNullException();
                Transform = transform;
            }
        }

        protected class WriteHeaderEvent : WaitableEvent
        {
            public readonly IMimeHeader Header;
            public WriteHeaderEvent(IMimeHeader header) : base()
            {
                Header = header;
            }
            public override string ToString() => GetType().Name + "(" + Header?.ToString() + ")";
        }
    }
}
