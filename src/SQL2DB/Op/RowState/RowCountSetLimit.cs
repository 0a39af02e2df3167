/*
 * Row-count instruction that pops one value from the stack, as its balance of -1 records.
 */
using System;
using System.Linq;

namespace SQL2DB.Op.RowState
{
    [Opcode(OpcodeClass.Single, false)]
    class RowCountSetLimit : RowCountIndication
    {
        #region Properties

        public override int Balance { get { return -1; } }

        #endregion

        #region Construction

        public RowCountSetLimit()
        {
        }

        #endregion
    }
}
