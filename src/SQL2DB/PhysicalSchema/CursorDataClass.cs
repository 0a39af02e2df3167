/*
 * Cursor data classes numbered 1 to 4, so the default value 0 matches no named member.
 */
using SQL2DB.Language.Procedures;

namespace SQL2DB.PhysicalSchema
{
    internal enum CursorDataClass
    {
        Table           = 1,
        Insert          = 2,
        InsertIdentity  = 3,
        Search          = 4
    }
}
