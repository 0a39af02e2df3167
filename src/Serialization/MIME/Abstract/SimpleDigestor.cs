/*
 * Hashes headers verbatim and handles only line endings in body text. Each CR LF pair is held back
 * and written only before later content, so trailing empty lines are dropped and, with WantBody,
 * replaced by one CR LF at the end. Headers bypass this state machine and go straight to the hash
 * as UTF-8.
 */
using System.Collections.Generic;
using System.Text;
using Common;
using Serialization.MIME.Headers;

namespace Serialization.MIME.Abstract
{
    internal abstract class SimpleDigestor : Digestor
    {
        /// <summary>
        /// 0 means in content, 1 means a CR was just seen, and 2 means just after a CR LF.
        /// </summary>
        private int _state;

        private int _linecount;

        public SimpleDigestor(string key) : base(key)
        {
        }

        public override void WriteHeaders(IEnumerable<IMimeHeader> headers)
        {
            foreach (IMimeHeader header in headers)
            {
                byte[] buffer = Encoding.UTF8.GetBytes(header.Name + ": " + header.Value + "\r\n");

                WriteToBeDigested(buffer, 0, buffer.Length);
            }
        }

        public override void Write(byte[] buffer, int offset, int length)
        {
            char ch;

            int current, following;

            current = following = offset;

            for (; following < offset + length; following++)
            {
                ch = (char)buffer[following];

                if (_state == 0)
                {
                    if (ch != '\r')
                        continue;

                    WDown(buffer, current, following - current);

                    current = following;

                    _state = 1;
                }
                else if (1 == _state)
                {
                    if (ch == '\n')
                    {
                        _linecount++;
                        _state = 2;
                    }
                    else
                    {
                        // A CR that is not followed by LF is written as ordinary content.
                        WDown(buffer, current, following - current);

                        current = following;

                        _state = 0;
                    }
                }
                else if (2 == _state)
                {
                    if ('\r' == ch)
                    {
                        current = following;

                        _state = 1;
                    }
                    else
                    {
                        current = following;

                        _state = 0;
                    }
                }
            }

            // For ab CR LF cd: "ab" is written at the CR and one line break is counted. At the end
            // of the call, CR LF and then "cd" are written.
            if (_state == 0 && current < following)
            {
                WDown(buffer, current, following - current);
            }
        }

        protected override void OnBeforeGetValue()
        {
            if (WantBody)
                WDown2(CRLF, 0, CRLF.Length);
        }

        private void WDown(byte[] buffer, int offset, int length)
        {
            while (0 < _linecount)
            {
                WDown2(CRLF, 0, CRLF.Length);

                _linecount--;
            }

            WDown2(buffer, offset, length);
        }

        private void WDown2(byte[] buffer, int offset, int length)
        {
            WriteToBeDigested(buffer, offset, length);
        }
    }
}
