/*
 * Declares the single-class row-count increment instruction, with no members.
 */
using System;
using System.Linq;

namespace SQL2DB.Op.RowState
{
    [Opcode(OpcodeClass.Single, false)]
    class RowCountIncrement : RowCountIndication
    {
    }
}
