/*
 * Calls a named procedure with a fixed argument count. Emit writes the count as a flags byte,
 * followed by the procedure name as UTF-8 bytes.
 */
using Common;
using SQL2DB.Interfaces;
using System;

namespace SQL2DB.Op.Abstract
{
    public abstract class ExecuteInstruction : Instruction
    {
        private readonly int _argcount;
        private readonly string _procname;

        /// <summary>
        /// The balance is minus the argument count, for example -3 for a three-argument call.
        /// </summary>
        public override int Balance => -this._argcount;

        protected ExecuteInstruction(string procname, int argcount) : base()
        {
            this._argcount = argcount;
            this._procname = procname;
        }

        protected override string DecorateToString( string result)
        {
            return base.DecorateToString(result) + this._procname + $" ({this._argcount})";
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The count is cast to a single flags byte, so a value at or above
            // InstructionFormat.FlagsLimit throws here instead of being written.
            if (this._argcount >= InstructionFormat.FlagsLimit) {
                throw new Exception("E2138-12: execute argument count limit 16 exceeded.");
            } else {
                writer.WriteFlags((byte)this._argcount);
                writer.WriteData(System.Text.Encoding.UTF8.GetBytes(this._procname));
            }
        }



    }
}
