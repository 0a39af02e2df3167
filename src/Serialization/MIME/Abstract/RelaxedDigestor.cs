/*
 * Canonicalizes header and body text before hashing. Whitespace runs shrink to one space,
 * whitespace before a line break is dropped, and line breaks are held back until more content
 * arrives, so trailing empty lines never reach the hash. Write runs a state machine whose state
 * and pending line count persist across calls. WriteHeaders lowercases names, collapses whitespace
 * in values and feeds the result through the same Write.
 */
using System.Collections.Generic;
using System.Text;
using Common;
using Serialization.MIME.Headers;
using System.Text.RegularExpressions;

namespace Serialization.MIME.Abstract
{
    internal abstract class RelaxedDigestor : Digestor
    {
        private const int Null = 0;

        private const int LineFoldingHold = 1;

        private const int UnstructuredText = 10;

        private const int LineFoldingWaitCFLF = 11;

        private const int UnstructuredOrding = 12;

        /// <summary>
        /// Null means inside content, and LineFoldingHold means a space is pending. Values above
        /// UnstructuredText mean just after a CR or just after a CR LF.
        /// </summary>
        private int _state;

        private int _linecount;

        private static readonly byte[] _space = { 0x20 };

        protected RelaxedDigestor(string key) : base(key)
        {
            _state = Null;
        }

        public override void WriteHeaders(IEnumerable<IMimeHeader> headers)
        {
            foreach (IMimeHeader header in headers)
            {
                string headerText = header.Value;

                headerText = new Regex(@"\s+").Replace(headerText, (m) => " ");

                string text = header.Name.ToLower() + ":" + headerText;

                if (!(header is DkimSignatureHeader))
                {
                    // The DKIM signature header gets no CR LF, so nothing is left pending after
                    // it.
                    text += "\r\n";
                }

                byte[] buffer = Encoding.ASCII.GetBytes(text);

                Write(buffer, 0, buffer.Length);
            }
        }

        public override void Write(byte[] buffer, int offset, int length)
        {
            int next;

            int current;

            // For the input a, two spaces, b, a space, CR LF, CR LF: "a" is written, the two
            // spaces become one space before "b", and the space before CR is dropped. Both line
            // breaks stay pending in _linecount, and with WantBody, OnBeforeGetValue then adds one
            // CR LF, giving "a b" plus CR LF.
            int position = offset + length;

            for (next = current = offset; next < position; next++)
            {
                char c = (char)buffer[next];

                switch (c)
                {
                    case '\r':
                        if (LineFoldingHold == _state)
                        {
                            _state = LineFoldingWaitCFLF;
                        }
                        else if (_state == Null)
                        {
                            WriteLineContent(buffer, current, next - current);
                            _state = LineFoldingWaitCFLF;
                        }
                        else if (UnstructuredOrding == _state)
                        {
                            _state = LineFoldingWaitCFLF;
                        }
                        break;
                    case '\n':
                        if (LineFoldingWaitCFLF != _state)
                            break;
                        _linecount++;
                        _state = UnstructuredOrding;
                        break;
                    case '\t':
                    case ' ':
                        if (UnstructuredText < _state)
                        {
                            current = next;
                            _state = Null;
                        }
                        if (_state != Null)
                            break;
                        _state = LineFoldingHold;
                        if (current >= next)
                            break;
                        WriteLineContent(buffer, current, next - current);
                        break;
                    case '\v':
                    case '\f':
                    default:
                        if (UnstructuredText < _state)
                        {
                            current = next;
                            _state = Null;
                        }
                        if (LineFoldingHold != _state)
                            break;
                        // A pending whitespace run is emitted as exactly one space, just before
                        // the next visible character.
                        WriteLineContent(_space, 0, 1);
                        _state = Null;
                        current = next;
                        break;
                }
            }

            // Content not yet written is flushed at the end of each call, because current is
            // local. A pending space or line break carries over in _state and _linecount.
            if (current >= position || _state != Null)
                return;

            WriteLineContent(buffer, current, position - current);
        }

        protected override void OnBeforeGetValue()
        {
            if (WantBody)
                WriteToBeDigested(CRLF, 0, CRLF.Length);
        }

        private void WriteLineContent(byte[] buffer, int offset, int length)
        {
            // Held-back line breaks are written only when content follows them.
            while (0 < _linecount)
            {
                WriteToBeDigested(CRLF, 0, CRLF.Length);

                _linecount--;
            }

            WriteToBeDigested(buffer, offset, length);
        }
    }
}
