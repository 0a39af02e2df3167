/*
 * Join kinds as bit flags: Left 0x1002 | Right 0x1004 gives Full 0x1006, and the 0x1000 Outer bit
 * is set on every outer kind.
 */
using SQL2DB.Op;

namespace SQL2DB.LogicalSchema
{
    public enum JoinType
    {
        Unspecified = 0x0000,
        Inner       = 0x0001,
        Cross       = 0x0006,
        Outer       = 0x1000,
        Left        = 0x1002,
        Right       = 0x1004,
        Full        = 0x1006
    }
}
