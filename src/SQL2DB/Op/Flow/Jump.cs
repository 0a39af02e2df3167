/*
 * Unconditional branch to a label. It uses the inherited relative-offset encoding and does not
 * override Balance; EmitVMCode gives its C handler text.
 */
using System;
using System.Linq;
using SQL2DB.Language;
using SQL2DB.Extensions;
using Common;
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Flow
{
    [Opcode(OpcodeClass.Single, false)]
    class Jump : Branch
    {
        #region Construction

        public Jump(Label label) 
            : base(label)
        {
        }

        #endregion

        public static void EmitVMCode(ISourceCodeOutput emit)
        {
            emit.EmitCode($@"VmJump(c, ins);");
        }
    }
}
