/*
 * Decodes an HTTP chunked-transfer body and forwards each chunk's data to the request's
 * ProcessContent. A state machine starts at the first enum value and reads the hex size line into
 * a 256-byte header buffer until CR, then expects LF. It then passes the data through, and expects
 * CR LF before the next size line. A zero size sets the terminated flag and leads through CR LF to
 * completed. Outside the data state each ProcessData call consumes exactly one byte, so the caller
 * has to keep calling while bytes remain and IsCompleted is false.
 */
using Common;
using Communication.Server.HTTP.Implementation;
using System;
using System.Text;

namespace Communication.Server.HTTP.Readers
{
    internal class ChunkedReader : HttpContentReader
    {
        enum ChunkedState
        {
            lengthprefix,
            separator11,
            separator12,
            data,
            separator22,
            separator21,
            trailer,
            separator31,
            separator32,
            completed
        }

        /// <summary>
        /// Counts the size-line bytes collected in _header. It is reset to 0 after each chunk's
        /// trailing CR LF.
        /// </summary>
        private Int32 _headerPosition;
        private ChunkedState _chunkstate;
        /// <summary>
        /// _chunklength keeps the declared size, so the zero-size last chunk can be told apart.
        /// _chunkremaining counts down as data is forwarded.
        /// </summary>
        private Int64 _chunklength;
        private Int64 _chunkremaining;
        private HttpLocalRequest _request;
        /// <summary>
        /// Set on the zero-size chunk, so the following CR leads to completion instead of another
        /// size line.
        /// </summary>
        private Boolean _terminated;

        public override Boolean IsCompleted => _chunkstate == ChunkedState.completed;

        public ChunkedReader(HttpLocalRequest request)
        {
            _request = request;
        }

        private void Trace(String format, params Object[] args) { }

        private void SetState(ChunkedState newstate)
        {
            if (_chunkstate != newstate)
            {
                Trace("{0} -> {1}", _chunkstate, newstate);
                _chunkstate = newstate;
            }
        }

        private Byte[] _header = new Byte[256];

        public override void ProcessData(Byte[] buffer, ref Int32 j, Int32 bytes)
        {
            // max marks the end of the caller's valid bytes; only the data state reads more than
            // one byte.
            Int32 max = j + bytes;

            if (_chunkstate == ChunkedState.lengthprefix)
            {
                Int32 c = buffer[j++];

                // CR ends the size line. Example: "1A;name=v" is cut at ';' to "1A" and parsed as
                // hex, giving 26.
                if (c == 0x0D)
                {
                    // Any chunk extension after ';' is ignored; a size line that does not parse
                    // throws.
                    String sizeline = Encoding.UTF8.GetString(_header, 0, _headerPosition);
                    Int32 extension = sizeline.IndexOf(';');
                    if (extension >= 0)
                        sizeline = sizeline.Substring(0, extension);
                    if (!Int64.TryParse(sizeline, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out _chunkremaining))
                        throw new Exception("invalid chunk size in chunked header (1).");
                    _chunklength = _chunkremaining;
                    Trace("starting chunk {0}", _chunklength);
                    SetState(ChunkedState.separator11);
                }
                else if (_headerPosition < _header.Length)
                {
                    _header[_headerPosition++] = (Byte)c;
                }
                else
                {
                    throw new Exception("chunked header too long (1).");
                }
            }
            else if (_chunkstate == ChunkedState.separator11)
            {
                /* separater 0x0A */

                Int32 c = buffer[j++];

                if (c == 0x0A)
                {
                    // A zero size is the last chunk and carries no data, so the reader goes
                    // straight to the CR LF that ends the body.
                    if (0 < _chunklength)
                    {
                        SetState(ChunkedState.data);
                    }
                    else
                    {
                        _terminated = true;
                        SetState(ChunkedState.separator21);
                    }
                }
                else
                {
                    throw new Exception("unexpected characted in chunked header (2).");
                }
            }
            else if (_chunkstate == ChunkedState.data)
            {
                // Forwards only what is both in the buffer and still owed to the chunk. With 100
                // bytes available and 30 remaining, 30 go to the request and the other 70 stay for
                // the CR LF and the next size line. The cast runs only when _chunkremaining is
                // below an Int32 value, so it cannot overflow.
                Int32 l = max - j;

                if (l > _chunkremaining)
                    l = (Int32)_chunkremaining;

                Trace("read {0} ...", l);

                _request.ProcessContent(buffer, j, l);

                j += l;
                _chunkremaining -= l;

                if (_chunkremaining == 0)
                {
                    SetState(ChunkedState.separator21);
                }
            }
            else if (_chunkstate == ChunkedState.separator21)
            {
                /* separater 0x0D */

                Int32 c = buffer[j++];

                if (c == 0x0D)
                {
                    // After the zero chunk, CR leads to the final LF; otherwise it leads to the LF
                    // before the next size line.
                    if (_terminated == true)
                    {
                        SetState(ChunkedState.separator32);
                    }
                    else
                    {
                        SetState(ChunkedState.separator22);
                    }
                }
                else
                {
                    throw new Exception("unexpected characted in chunked header (3).");
                }
            }
            else if (_chunkstate == ChunkedState.separator22)
            {
                /* separater 0x0A */

                Int32 c = buffer[j++];

                if (c == 0x0A)
                {
                    // Resetting the position makes the next size line start at the beginning of
                    // _header.
                    _headerPosition = 0;
                    _chunkremaining = 0;
                    SetState(ChunkedState.lengthprefix);
                }
                else
                {
                    throw new Exception("unexpected characted in chunked header (4).");
                }
            }
            else if (_chunkstate == ChunkedState.separator31)
            {
                Int32 c = buffer[j++];

                if (c == 0x0D)
                {
                    SetState(ChunkedState.separator32);
                }
                else
                {
                    throw new Exception("unexpected characted in chunked header (3).");
                }
            }
            else if (_chunkstate == ChunkedState.separator32)
            {
                Int32 c = buffer[j++];

                // The final LF completes the body, after which IsCompleted is true.
                if (c == 0x0A)
                {
                    SetState(ChunkedState.completed);
                }
            }
        }
    }
}
