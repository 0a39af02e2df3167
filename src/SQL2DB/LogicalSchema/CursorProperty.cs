/*
 * Cursor properties with explicit values: IsSelected is 1 and IsCleared is 2.
 */
using Common;

using Op = SQL2DB.Op;

namespace SQL2DB.LogicalSchema
{
    public enum CursorProperty
    {
        IsSelected = 1,
        IsCleared = 2
    }
}
