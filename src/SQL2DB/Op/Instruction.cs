/*
 * Abstract base of every emitted instruction. Each one tracks its place in the instruction list
 * (Index) and in generated code (Address), the labels and comments to place before it, and its net
 * stack effect (Balance). Subclasses override Emit to write their operands through an
 * IInstructionWriter, and DecorateToString to add operand text to the listing line. The base Emit
 * writes nothing, so an instruction with no override has no operand data.
 */
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using System;
using System.Collections.Generic;

namespace SQL2DB.Op
{
    public abstract class Instruction
    {
        public int Index { get; set; } // location in instruction list
        /// <summary>
        /// Net change in evaluation stack depth when the instruction runs. Subclasses override it
        /// with 1 for one pushed value or -1 for one removed value.
        /// </summary>
        public virtual int Balance { get { return 0; } }
        public int Address { get; set; } // location in code
        internal List<Label> LabelsBefore { get; }
        internal List<string> CommentsBefore { get; }
        protected Instruction()
        {
            Index = -1;
            Address = -1;
            LabelsBefore = new List<Label>();
            CommentsBefore = new List<string>();
        }
        public override string ToString()
        {
            return GetType().Name;
        }
        /// <summary>
        /// The type name is padded to 24 characters, so the operand text that DecorateToString
        /// appends lines up in a column.
        /// </summary>
        public string ToListingString()
        {
            return DecorateToString(GetType().Name.PadRight(24));
        }
        /// <summary>
        /// Both builders return this, so they can be chained onto a constructor call.
        /// </summary>
        internal Instruction WithComments(IEnumerable<string> comments)
        {
            CommentsBefore.AddRange(comments);
            return this;
        }
        internal Instruction WithLabelsBefore(IEnumerable<Label> labels)
        {
            LabelsBefore.AddRange(labels);
            return this;
        }
        public virtual void Emit(IInstructionWriter writer)
        {
        }
        protected virtual string DecorateToString(string result)
        {
            return result;
        }
        /// <summary>
        /// Writes the value least significant byte first whatever the platform byte order, e.g.
        /// 0x01020304 gives 04 03 02 01. WriteInt64 does the same over eight bytes.
        /// </summary>
        protected void WriteInt32(IInstructionWriter writer, int ival)
        {
            var data = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                data[i] = (byte)ival;
                ival >>= 8;
            }
            writer.WriteData(data);
        }
        protected void WriteInt64(IInstructionWriter writer, long lval)
        {
            var data = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                data[i] = (byte)lval;
                lval >>= 8;
            }
            writer.WriteData(data);
        }
    }
}
