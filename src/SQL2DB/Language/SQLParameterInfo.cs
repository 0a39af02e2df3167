/*
 * Publicly readable parameter description pairing a name with an instruction; only this assembly
 * can create one, and SetParameters accepts only those whose instruction is a load instruction.
 */
using SQL2DB.Interfaces;
using SQL2DB.Op;
namespace SQL2DB.Language
{
    public class SQLParameterInfo : IParameterInfo
    {
        public string Name { get; }

        public Instruction Instruction { get; }

        internal SQLParameterInfo(string name, Instruction instruction)
        {
            Name = name;
            Instruction = instruction;
        }
    }
}
