/*
 * Base for instructions carrying a database status. This class only adds the status to the text
 * form, after the base decoration; nothing here emits it.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Op.Abstract
{
    public abstract class RaiseErrorInstruction : Instruction
    {
        public DB_STATUS Status { get; }

        public RaiseErrorInstruction(DB_STATUS status) : base()
        {
            this.Status = status;
        }

        protected override string DecorateToString(string result)
        {
            result = base.DecorateToString(result);
            result += $"{this.Status}";
            return result;
        }
    }
}
