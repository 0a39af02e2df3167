using System;
using System.Text;

using Common.Exceptions;

namespace Common
{
    /// <summary>
    /// Receive buffer of a line-oriented protocol client (SMTP, POP3). The reader fills the free
    /// part given by GetBuffer and commits what it received; ReadLine and ReadContent take complete
    /// lines from the front. Reads into Buffer start at WPosition.
    /// </summary>
    public class CommandBuffer
    {
        private const int BufferSize = 4096;

        private int _rposition;

        public byte[] Buffer { get; } = new byte[BufferSize];

        /// <summary>
        /// Where received bytes go next; the data between the read position and here is unread.
        /// </summary>
        public int WPosition { get; private set; }

        public bool DataAvailable => _rposition < WPosition;

        /// <summary>
        /// Moves the unread data to the front and gives the free part of Buffer. False when the
        /// buffer is full.
        /// </summary>
        public bool GetBuffer(out int offset, out int count)
        {
            if (0 < _rposition)
            {
                Array.Copy(Buffer, _rposition, Buffer, 0, WPosition - _rposition);
                WPosition -= _rposition;
                _rposition = 0;
            }
            offset = WPosition;
            count = Buffer.Length - WPosition;
            return 0 < count;
        }

        public void CommitBytes(int count)
        {
            WPosition += count;
        }

        /// <summary>
        /// The next complete line without its CR LF (or LF), or null when no complete line is
        /// buffered.
        /// </summary>
        public string ReadLine()
        {
            int end = FindLineEnd();
            if (end < 0)
            {
                if (_rposition == 0 && WPosition == Buffer.Length)
                    throw new CommandBufferException("E5310-02: command line exceeds " + Buffer.Length + " bytes.");
                return null;
            }
            int length = end - _rposition;
            if (0 < length && Buffer[end - 1] == '\r')
                --length;
            string line = Encoding.UTF8.GetString(Buffer, _rposition, length);
            _rposition = end + 1;
            return line;
        }

        /// <summary>
        /// Copies complete lines of a dot-terminated multi-line content (POP3) into buffer, with
        /// their line ends, while they fit into count bytes; count returns the number of bytes
        /// copied. A leading dot that doubles a dot is removed unless raw is set. Returns true once
        /// the terminating "." line has been taken.
        /// </summary>
        public bool ReadContent(byte[] buffer, int offset, ref int count, bool raw)
        {
            int copied = 0;
            int end;
            while (0 <= (end = FindLineEnd()))
            {
                int start = _rposition;
                int length = end + 1 - start;
                int textlength = length - 1;
                if (0 < textlength && Buffer[end - 1] == '\r')
                    --textlength;
                if (textlength == 1 && Buffer[start] == '.')
                {
                    _rposition = end + 1;
                    count = copied;
                    return true;
                }
                if (!raw && Buffer[start] == '.')
                {
                    ++start;
                    --length;
                }
                if (count - copied < length)
                    break;
                Array.Copy(Buffer, start, buffer, offset + copied, length);
                copied += length;
                _rposition = end + 1;
            }
            count = copied;
            return false;
        }

        private int FindLineEnd()
        {
            return Array.IndexOf(Buffer, (byte)'\n', _rposition, WPosition - _rposition);
        }
    }
}
