/*
 * Declares the single-class row-count instruction marking completion, which adds no members of its
 * own.
 */
using SQL2DB.Interfaces;
using SQL2DB.Op.Flow;
using System;
using System.Linq;

namespace SQL2DB.Op.RowState
{
    [Opcode(OpcodeClass.Single, false)]
    class RowCountComplete : RowCountIndication
    {
        #region Construction

        public RowCountComplete()
        {
        }

        #endregion
    }
}
