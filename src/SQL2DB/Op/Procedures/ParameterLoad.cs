/*
 * Pushes one procedure parameter onto the stack, addressed by its ParameterIndex. Optional is set
 * after construction and affects both the emitted flags and the text form.
 */
using SQL2DB.Factory;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using System;


namespace SQL2DB.Op.Procedures
{
    [Opcode(OpcodeClass.Single, false)]
    class ParameterLoad : ProcedureInstruction
    {
        #region Properties

        public override int Balance { get { return 1; } }

        public IParameter Parameter { get; }

        public bool Optional { get; set; }

        #endregion

        #region Construction

        public ParameterLoad(IParameter p)
        {
            Parameter = p;
        }

        #endregion

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) +
                "[" + Parameter.ParameterIndex.ToString() + "] " + Parameter?.ToString() + (Optional ? " OPTIONAL" : "");
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The flags byte is 0x01 for an optional parameter and 0x00 otherwise; the parameter
            // index follows it.
            writer.WriteFlags((byte)(Optional ? 0x01 : 0x00));
            writer.WriteIndex(Parameter.ParameterIndex);
        }
    }
}
