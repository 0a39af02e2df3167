/*
 * Conditional branch that pops one value, as its balance of -1 records, and jumps only when that
 * value is false. EmitVMCode supplies the matching C handler text.
 */
using System;
using System.Linq;

using SQL2DB.Language;
using SQL2DB.Extensions;
using SQL2DB.Interfaces;

namespace SQL2DB.Op.Flow
{
    [Opcode(OpcodeClass.Single, false)]
    class BranchIfFalse : Branch
    {
        #region Properties

        public override int Balance { get { return -1; } }

        #endregion

        #region Construction
        public BranchIfFalse(Label label) 
            : base(label)
        {
        }

        #endregion

        public static void EmitVMCode(ISourceCodeOutput emit)
        {
            emit.EmitCode("if(!VmStackPopBit(c)) VmJump(c, ins);");
        }
    }
}
