/*
 * Declares the cursor close instruction, which also acts as the release of the cursor it was built
 * from.
 */
using System.Linq;

using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Single, false)]
    class CursorClose : CursorOperation, ICursorRelease
    {
        /// <summary>
        /// Reports the cursor passed to the constructor as the allocation this instruction
        /// releases.
        /// </summary>
        ICursorAllocate ICursorRelease.Open => Cursor;

        #region Construction

        public CursorClose(CursorOpen cursor) : base(cursor)
        {
        }

        #endregion
    }
}
