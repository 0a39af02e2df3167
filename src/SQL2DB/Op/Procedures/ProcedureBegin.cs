/*
 * Procedure header instruction that carries a procedure's parameter count, variable count and
 * memory requirement. Emit writes four values in a fixed order: parameter count, variable count,
 * the constant 3, then MemoryRequired. They go out as variable-length integers when the writer
 * implements IInstructionWriterNB. Otherwise they are written as four 16-bit values packed into
 * one data block through a memory stream.
 */
using SQL2DB.Extensions;
using SQL2DB.Factory;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using System;
using System.IO;
using System.Linq;


namespace SQL2DB.Op.Procedures
{
    [Opcode(OpcodeClass.Variable, false)]
    class ProcedureBegin : ProcedureInstruction
    {
        #region Properties

        public IProcedure Procedure { get; }

        public int MemoryRequired { get; set; }

        #endregion

        #region Construction

        public ProcedureBegin(IProcedure proc)
        {
            Procedure = proc;
            // Stays 1024 until a caller sets it. The text form prints it in hex, so 1024 shows as
            // VDATA[400].
            MemoryRequired = 1024;
        }

        #endregion

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + 
                "VDATA[" + MemoryRequired.ToString("X") + "] " + 
                Procedure.Variables.Count().ToString() + " variable(s) " +
                Procedure.Parameters.Count().ToString() + " parameter(s)";
        }

        public override void Emit(IInstructionWriter writer)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                if(writer is IInstructionWriterNB iw2)
                {
                    iw2.WriteVarInteger(Procedure.Parameters.Count());
                    iw2.WriteVarInteger(Procedure.Variables.Count());
                    iw2.WriteVarInteger(3);
                    iw2.WriteVarInteger(MemoryRequired);
                }
                else
                {
                    // Each value is cast to short, so anything above 32767 wraps: a MemoryRequired
                    // of 40000 is written as -25536.
                    ms.WriteInt16((short)Procedure.Parameters.Count());
                    ms.WriteInt16((short)Procedure.Variables.Count());
                    ms.WriteInt16(3);
                    ms.WriteInt16((short)MemoryRequired);
                    writer.WriteData(ms.ToArray());
                }
            }
        }

    }
}
