/*
 * Abstract base for spooler instructions; it adds nothing to Instruction beyond its type.
 */
namespace SQL2DB.Op.Spooler
{
    internal abstract class SpoolerInstruction : Instruction
    {
        protected SpoolerInstruction(): base()        
        {
        }
    }
}
