/*
 * Declares the cursor delete instruction, a single-class opcode that carries only the cursor it
 * acts on.
 */
using System.Linq;

using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Single, false)]
    class CursorDelete : CursorOperation
    {
        #region Construction

        public CursorDelete(CursorOpen cursor)
            : base(cursor)
        {
        }
        #endregion
    }
}
