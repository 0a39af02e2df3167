/*
 * Scans bytes line by line for MIME boundary lines: two dashes, boundary characters, then CRLF.
 * State is kept between Parse calls so a line can be split across buffers. When such a line ends,
 * its collected text is trimmed and passed to OnBoundaryFound, which subclasses override to accept
 * or reject it. A rejected line counts as content. Depending on Left, Parse reports through count
 * either how far it read or how much plain content comes before the current position. It returns
 * whether a boundary was accepted.
 */
using System;
using System.Text;

namespace Serialization.MIME.Parsers
{
    internal abstract class BoundaryParser
    {
        /// <summary>
        /// Complete is treated like a line start when scanning resumes. Malformed has no case in
        /// the switch, so it keeps its state until the call ends.
        /// </summary>
        enum BoundaryState
        {
            Initial,
            NewLine,
            DashOne,
            Value,
            Content,
            Complete,
            EndOfLine,
            EndOfBoundaryLine,
            Malformed,
        }

        /// <summary>
        /// Persists across Parse calls, so a candidate boundary line split between buffers is still
        /// recognised.
        /// </summary>
        BoundaryState _state;
        /// <summary>
        /// Holds at most 256 boundary characters. A longer candidate is treated as content.
        /// </summary>
        readonly byte[] _boundary;
        /// <summary>
        /// Number of characters collected for the current candidate line. It is reset when a new
        /// line starts.
        /// </summary>
        int _position;

        /// <summary>
        /// When true, Parse reports every byte it scanned, including an accepted boundary line.
        /// When false, it reports only the bytes up to the last content byte.
        /// </summary>
        protected virtual bool Left => false;

        /// <summary>
        /// Decides what a CR not followed by LF means: content when true, a malformed line when
        /// false.
        /// </summary>
        public bool IsBinary = true;

        public BoundaryParser()
        {
            _boundary = new byte[256];
            _state = BoundaryState.Initial;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// For --abc followed by CRLF, the states run DashOne, Value, then collect abc, then
        /// EndOfBoundaryLine, then Complete, where CheckBoundary receives abc.
        /// </summary>
        public bool Parse(byte[] buffer, int offset, ref int count)
        {
            bool left = this.Left;
            int index, value;
            int jndex = 0;

            for (index = 0; index < count; index++)
            {
                value = buffer[offset + index];

                switch (_state)
                {
                    case BoundaryState.Initial:
                    case BoundaryState.NewLine:
                    case BoundaryState.Complete:
                        // Only a line that starts with a dash can become a boundary. A line start
                        // with CR is an empty line.
                        if (value == '-')
                        {
                            SetState(BoundaryState.DashOne);
                        }
                        else if (value == '\r')
                        {
                            SetState(BoundaryState.EndOfLine);
                        }
                        else
                        {
                            SetState(BoundaryState.Content);
                        }
                        break;
                    case BoundaryState.DashOne:
                        if (value == '-')
                        {
                            SetState(BoundaryState.Value);
                        }
                        else
                        {
                            SetState(BoundaryState.Content);
                        }
                        break;
                    case BoundaryState.Value:
                        // Space is skipped without being stored or ending the candidate. Any other
                        // non-boundary byte turns the line into content.
                        if (MimeCharacterSets.IsBoundaryCharacter(value))
                        {
                            if (_position < _boundary.Length)
                            {
                                _boundary[_position++] = (byte)value;
                            }
                            else
                            {
                                SetState(BoundaryState.Content);
                            }
                        }
                        else if (value == '\r')
                        {
                            SetState(BoundaryState.EndOfBoundaryLine);
                        }
                        else if (!MimeCharacterSets.IsSpace(value))
                        {
                            SetState(BoundaryState.Content);
                        }
                        break;
                    case BoundaryState.Content:
                        // Content lasts until CR, so dashes in the middle of a line never start a
                        // boundary.
                        if (value == '\r')
                        {
                            SetState(BoundaryState.EndOfLine);
                        }
                        break;
                    case BoundaryState.EndOfLine:
                    case BoundaryState.EndOfBoundaryLine:
                        if (value == '\n')
                        {
                            if (_state == BoundaryState.EndOfBoundaryLine)
                            {
                                SetState(BoundaryState.Complete);
                            }
                            else
                            {
                                SetState(BoundaryState.NewLine);
                            }
                        }
                        else if (this.IsBinary)
                        {
                            SetState(BoundaryState.Content);
                        }
                        else
                        {
                            SetState(BoundaryState.Malformed);
                        }
                        break;
                }

                if (_state == BoundaryState.Complete)
                {
                    if (CheckBoundary())
                    {
                        // Moves past the LF, so a count taken from index includes the whole
                        // boundary line.
                        index++;
                        break;
                    }

                    // A rejected line becomes content, and its collected text is discarded.
                    SetState(BoundaryState.Content);
                    _position = 0;
                }

                if (_state == BoundaryState.Content)
                {
                    // Content through this byte is counted. Line breaks and dash prefixes after
                    // the last content byte are held back until later content shows they were not
                    // a boundary. For abc, CRLF, then --x, the result is 3.
                    jndex = index + 1;
                }
            }

            bool complete = _state == BoundaryState.Complete;

            if (left)
            {
                // With Left, count is the number of bytes scanned, and the state stays as it is,
                // so a following call resumes mid-line.
                count = index;
                return complete;
            }

            count = jndex;
            // Without Left, the next call starts as at a line start, which suits scanning that
            // restarts from the reported content end.
            SetState(BoundaryState.NewLine);
            return complete;
        }

        public void Clear()
        {
            _position = 0;
            _state = BoundaryState.Initial;
        }

        /// <summary>
        /// The default rejects every candidate, so the base parser treats all lines as content.
        /// </summary>
        protected virtual bool OnBoundaryFound(string boundary) => false;

        private bool CheckBoundary()
        {
            string boundary = Encoding.ASCII.GetString(_boundary, 0, _position);
            // Trailing whitespace is trimmed before the candidate is judged.
            boundary = boundary.TrimEnd();
            return OnBoundaryFound(boundary);
        }

        private void SetState(BoundaryState snew)
        {
            // Re-entering the same state does nothing, so the collected position is not reset in
            // the middle of a line.
            if (_state == snew)
                return;

            // Leaving NewLine or Complete starts a new line, so the collected boundary text is reset.
            if (_state == BoundaryState.NewLine || _state == BoundaryState.Complete)
            {
                _position = 0;
            }

            _state = snew;
        }
    }
}
