/*
 * Detects and skips a UTF-8 byte order mark (EF BB BF) at the very start of a stream. The match
 * state carries over between Parse calls, so the mark may arrive in pieces.
 */
using System.Linq;

namespace Serialization.MIME.Parsers
{
    internal class BomContentParser : IMimeParser
    {
        /// <summary>
        /// Initial, First and Second track how many mark bytes have matched. Match is transient,
        /// and Final means no more mark bytes are expected.
        /// </summary>
        enum BomState
        {
            Initial,
            First,
            Second,
            Match,
            Final,
        }

        BomState _state;

        /// <summary>
        /// Reports through count how many bytes of this buffer end the mark: 3 for EF BB BF 41 in
        /// one buffer, reached at index 2. For 41 first, the state goes straight to Final and count
        /// is 0.
        /// </summary>
        public bool Parse(byte[] buffer, int offset, ref int count)
        {
            int index, value;
            int jndex = 0;

            for (index = 0; index < count; index++)
            {
                value = buffer[offset + index];

                if (_state == BomState.Initial)
                {
                    if (value == 0xEF)
                    {
                        _state = BomState.First;
                    }
                    else
                    {
                        _state = BomState.Final;
                    }
                }
                else if (_state == BomState.First)
                {
                    if (value == 0xBB)
                    {
                        _state = BomState.Second;
                    }
                    else
                    {
                        _state = BomState.Final;
                    }
                }
                else if (_state == BomState.Second)
                {
                    if (value == 0xBF)
                    {
                        _state = BomState.Match;
                    }
                    else
                    {
                        _state = BomState.Final;
                    }
                }

                // Stopping at Final leaves every byte after a mismatch for the caller.
                if (_state == BomState.Final)
                {
                    break;
                }
                else if (_state == BomState.Match)
                {
                    // Count covers bytes up to and including the last mark byte. If EF came in an
                    // earlier call and BB BF come now, count is 2.
                    jndex = index + 1;
                    _state = BomState.Final;
                    break;
                }
            }

            count = jndex;
            // Returns false while only part of the mark has been seen. Once Final, later calls
            // return true with count 0.
            return _state == BomState.Final;
        }
    }
}
