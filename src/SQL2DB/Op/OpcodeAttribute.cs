using SQL2DB.Interop;
using System;

namespace SQL2DB.Op
{
    public class OpcodeAttribute : Attribute
    {
        public OpcodeClass Class { get; }
        public InstructionCode ID
        {
            get
            {
                // Looks up the code by the attribute's own type rather than by the instruction
                // class it decorates.
                return InstructionFactory.GetInstructionCode(this.GetType());
            }
        }
        public bool HasData
        {
            get
            {
                // Every class other than Single carries data after the instruction word.
                return Class != OpcodeClass.Single;
            }
        }
        public bool OutputOnly { get; }
        public OpcodeAttribute(OpcodeClass cls = OpcodeClass.Single, bool outputonly = false)
        {
            Class = cls;
            OutputOnly = outputonly;
        }
    }
}
