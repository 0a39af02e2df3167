/*
 * Parses a MIME header block byte by byte into name and value pairs. Each finished field goes to
 * the parsing context, and the context is told when the empty line that ends the block is reached.
 * State, the partial field and a running byte position persist across Parse calls, so a header may
 * span buffers. A folded continuation line is joined to the previous value with its CRLF kept. A
 * field is emitted only when the next line begins with something other than whitespace. Unexpected
 * bytes report an error and move to Failed, after which the remaining bytes are consumed without
 * effect.
 */
using Common;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Serialization.MIME.Parsers
{
    public class HeaderContentParser : IMimeParser
    {
        enum HeaderState
        {
            None,
            StartOfStream,
            StartOfLine,
            BoundaryIndicator,
            EndOfEmptyLine,
            EndOfLineAfterFieldValue,
            EndOfLine,
            FieldName,
            AfterBoundary,
            JustBeforeHeader,
            Boundary,
            FieldValueBefore,
            FieldValue,
            Final,
            Failed,
        }

        /// <summary>
        /// When set, values may contain UTF-8 multibyte bytes, and names and values are decoded as
        /// UTF-8 instead of ASCII.
        /// </summary>
        public bool EnableUTF8 { get; set; }

        /// <summary>
        /// Collects the bytes of the current name, then of the current value. ConvertBuffer empties
        /// it each time.
        /// </summary>
        readonly MemoryStream _buffer;
        readonly IMimeParsingContext _mpc;
        HeaderState _state;
        /// <summary>
        /// Name of the field whose value is being collected. It is null when there is no pending
        /// field, and then a whitespace-led line is an error.
        /// </summary>
        string _fieldname;
        /// <summary>
        /// Total bytes seen across all calls, used only in error messages.
        /// </summary>
        int _position;

        public HeaderContentParser(IMimeParsingContext mpc)
        {
            _mpc = mpc ?? throw new ArgumentNullException();
            _buffer = new MemoryStream();
            _state = HeaderState.StartOfStream;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Stops right after the LF of the empty line, so count then tells the caller where the
        /// body starts. Otherwise count equals the input length.
        /// </summary>
        public bool Parse(byte[] buffer, int offset, ref int count)
        {
            int index = 0;

            while (index < count && _state != HeaderState.Final)
            {
                int value = buffer[offset + index];

                HeaderState next = HeaderState.None;

                switch (_state)
                {
                    case HeaderState.StartOfStream:
                    case HeaderState.StartOfLine:
                        next = StartOfLine(value);
                        break;
                    case HeaderState.FieldName:
                        next = FieldName(value);
                        break;
                    case HeaderState.FieldValueBefore:
                        next = FieldValueBefore(value);
                        break;
                    case HeaderState.FieldValue:
                        next = FieldValue(value);
                        break;
                    case HeaderState.EndOfEmptyLine:
                    case HeaderState.EndOfLineAfterFieldValue:
                    case HeaderState.EndOfLine:
                        next = EndOfLine(value);
                        break;
                }

                // None means stay in the same state. Handlers that change state themselves return
                // None so this call changes nothing.
                this.SetState(next);
                index++;
                _position++;
            }

            count = index;

            return _state == HeaderState.Final;
        }

        private void SetState(HeaderState before)
        {
            if (before == HeaderState.None || _state == before)
                return;

            HeaderState last = _state;
            _state = before;

            // The pending field is emitted when a line start moves to anything but a continuation:
            // a new name, the empty line's CR, or a failure. For Subject: a, then CRLF, then space
            // b, the value becomes a, CRLF, space b, and it is emitted when the next name starts.
            if (last == HeaderState.StartOfLine && before != HeaderState.FieldValue)
            {
                if (_fieldname != null)
                {
                    _mpc.AddHeader(_fieldname, ConvertBuffer());
                    _fieldname = null;
                }
            }

            // The context learns the header is complete only after the pending field was emitted
            // at the empty line's CR.
            if (before == HeaderState.Final)
                _mpc.HeaderCompleted();
        }

        /// <summary>
        /// A dash at a line start is an error. Whitespace continues the previous field by restoring
        /// the CRLF that ended it.
        /// </summary>
        HeaderState StartOfLine(int value) => value switch
        {
            '-' => Unexpected(value),
            '\r' => HeaderState.EndOfEmptyLine,
            '\x9' or ' ' => _fieldname == null ? Unexpected(value) : Capture('\r', '\n', value, HeaderState.FieldValue),
            _ => MimeCharacterSets.IsPrintable(value) && value != ':' ? Advance(HeaderState.FieldName, value) : Unexpected(value)
        };

        HeaderState EndOfLine(int value)
        {
            if (value == '\n')
            {
                // A CRLF seen at a line start ends the header block. Any other CRLF starts a new
                // line.
                if (_state == HeaderState.EndOfEmptyLine)
                {
                    return HeaderState.Final;
                }
                return HeaderState.StartOfLine;
            }

            return Unexpected(value);
        }

        HeaderState FieldValue(int value)
        {
            if (MimeCharacterSets.IsPrintableOrWhiteSpace(value) || EnableUTF8 && MimeCharacterSets.IsUTF8MultiByte(value))
                return Capture(value);

            if (value == '\r')
                return HeaderState.EndOfLineAfterFieldValue;

            return Unexpected(value);
        }

        HeaderState FieldValueBefore(int value)
        {
            if (MimeCharacterSets.IsSpace(value))
                return HeaderState.None;

            if (MimeCharacterSets.IsPrintable(value))
            {
                // Leading spaces before the value have already been dropped. Switching state here
                // before the capture makes the first value byte the start of the value.
                this.SetState(HeaderState.FieldValue);
                return Capture(value);
            }

            if (value == '\r')
            {
                return HeaderState.EndOfLineAfterFieldValue;
            }

            return Unexpected(value);
        }

        HeaderState FieldName(int value)
        {
            if (value == ':')
            {
                _fieldname = ConvertBuffer();
                return HeaderState.FieldValueBefore;
            }

            if (MimeCharacterSets.IsPrintable(value))
                return Capture(value);

            if (value == '\r')
            {
                // ConvertBuffer inside the message also empties the buffer. So the malformed name
                // is discarded and not carried into the next field.
                _mpc.ParsingWarning(this, "W2373-28: MIME header " + ConvertBuffer().Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " malformed.");
                return HeaderState.EndOfLineAfterFieldValue;
            }

            return Unexpected(value);
        }

        private HeaderState Unexpected(int value)
        {
            // Control and non-ASCII bytes are shown as two hex digits, other bytes as a quoted
            // character.
            string quote = value < 32 || value > 126 ? "0x" + value.ToString("X2") : ((char)value).ToString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate);
            Exception x = new Exceptions.MimeHeaderParsingException("E2349-03: MIME unexpected character " + quote + " in state [" + _state.ToString() + "] position 0x" + _position.ToString("X") + ".");
            _mpc.ParsingError(this, x);
            return HeaderState.Failed;
        }

        private HeaderState Advance(HeaderState next, int value)
        {
            // The state changes before the capture, because changing state may emit the previous
            // field from the buffer. Capturing first would add this byte to that value.
            SetState(next);
            return Capture(value);
        }

        private HeaderState Capture(int value1, int value2, int value3, HeaderState next)
        {
            Capture(value1);
            Capture(value2);
            Capture(value3);
            return next;
        }

        private HeaderState Capture(int value)
        {
            _buffer.WriteByte((byte)value);

            return HeaderState.None;
        }

        string ConvertBuffer()
        {
            // Decoding uses UTF-8 or ASCII according to EnableUTF8, and the buffer is reset for
            // the next name or value.
            string s = (this.EnableUTF8 ? Encoding.UTF8 : Encoding.ASCII).GetString(_buffer.ToArray());
            _buffer.SetLength(0);
            return s;
        }
    }
}
