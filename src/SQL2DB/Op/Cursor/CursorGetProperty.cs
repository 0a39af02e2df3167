/*
 * Cursor instruction that pushes one value, as its balance of 1 records, chosen by a
 * CursorProperty.
 */
using System.Linq;
using SQL2DB.Interfaces;
using SQL2DB.Op.Abstract;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Op.Cursor
{
    [Opcode(OpcodeClass.Single, false)]
    class CursorGetProperty : CursorOperation
    {
        public override int Balance { get { return 1; } }
        public CursorProperty Property { get; }

        public CursorGetProperty(CursorOpen cursor, CursorProperty propertyid) 
            : base(cursor)
        {
            this.Property = propertyid;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + " (" + Property.ToString() + ")";
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The property id is written as the flags byte before the base cursor operands, so its
            // value must fit in a byte.
            writer.WriteFlags((byte)Property);
            base.Emit(writer);
        }
    }
}
