/*
 * Carries a procedure definition. Emit serializes it with SchemaDataWriter.WriteToArray and writes
 * the resulting bytes as one data block, with no type tag or flags in front.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;
using SQL2DB.Op.Abstract;


namespace SQL2DB.Op.Schema
{
    [Opcode(OpcodeClass.Variable, false)]
    class SchemaCreateProcedure : SchemaInstruction
    {
        #region Properties

        public IProcedure Procedure { get; private set; }

        #endregion

        #region Construction

        public SchemaCreateProcedure(IProcedure procedure)
        {
            Procedure = procedure;
        }

        #endregion

        public override void Emit(IInstructionWriter writer)
        {
            byte[] buffer = SchemaDataWriter.WriteToArray(Procedure);
            writer.WriteData(buffer);
        }
    }
}
