/*
 * Folds a value into an aggregate variable using the given method. Emit writes the method as a
 * flags byte, followed by the variable's stack index.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.Parser;
using System;
using SQL2DB.PhysicalSchema;


namespace SQL2DB.Op.Aggregate
{
    [Opcode(OpcodeClass.Single, false)]
    class AggregateAccumulate : Instruction
    {
        /// <summary>
        /// Net balance of -1: one stack entry is consumed and nothing is pushed back.
        /// </summary>
        public override int Balance => -1;

        public IVariable Variable { get; private set; }
        public AggregateMethod Method { get; private set; }

        public AggregateAccumulate(IVariable v, AggregateMethod method)
        {
            this.Variable = v;
            this.Method = method;
        }

        protected override string DecorateToString(string result)
        {
            result = base.DecorateToString(result);
            result += $"{this.Variable.Name}, {this.Method}";
            return result;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The method is cast to a byte, so its numeric value has to fit in the flags field.
            writer.WriteFlags((byte)this.Method);
            writer.WriteIndex(this.Variable.StackIndex);
        }
    }
}
