/*
 * Option-setting instruction that pops two values, the option name and the option value.
 */
using System;
using System.Linq;

using SQL2DB.Interfaces;
using SQL2DB.Op.Load;

namespace SQL2DB.Op.Options
{
    [Opcode(OpcodeClass.Single, false)]
    class OptionSet : Instruction
    {
        public override int Balance => -2;

        /// <summary>
        /// Builds the full sequence: load the name, load the value, then OptionSet.
        /// </summary>
        public static Instruction[] Create(string optname, string optvalue)
        {
            return new Instruction[]
            {
                new LoadString(optname),
                new LoadString(optvalue),
                new OptionSet()
            };
        }
    }
}
