/*
 * Declares the single-class procedure return instruction, which adds no members of its own.
 */
namespace SQL2DB.Op.Procedures
{
    [Opcode(OpcodeClass.Single, false)]
    class ProcedureReturn : ProcedureInstruction
    {
    }
}
