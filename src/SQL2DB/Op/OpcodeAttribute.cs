using SQL2DB.Interop;
using System;

namespace SQL2DB.Op
{
    public class OpcodeAttribute : Attribute
    {
        public OpcodeClass Class { get; }
        /// <summary>
        /// The instruction class this attribute decorates; InstructionFactory sets it when it
        /// reads the attribute of that class.
        /// </summary>
        internal Type Instruction { get; set; }
        public InstructionCode ID
        {
            get
            {
                // Looks up the code by the instruction class the attribute decorates.
                return InstructionFactory.GetInstructionCode(this.Instruction);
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
