/*
 * Base for generators that turn one parsed statement into instructions appended to a shared
 * StatementContext. Generate is the abstract entry point. The protected helpers emit in the order
 * a stack machine consumes: each operand is pushed before the instruction that uses it. Variable
 * and label names built here embed the statement's ID, so names from statements with different IDs
 * differ.
 */
using System;
using SQL2DB.Op;
using SQL2DB.Op.Cursor;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.Diagnostics;
using SQL2DB.Op.Stack;
using SQL2DB.Op.Load;
using SQL2DB.Op.Variables;
using SQL2DB.PhysicalSchema;
using SQL2DB.Language.Queries;
using System.Collections.Generic;
using System.Linq;
using SQL2DB.Language.Syntax;
using SQL2DB.Factory;
using SQL2DB.Extensions;
using SQL2DB.Language.DML;
using SQL2DB.Interfaces;
using Common;
using SQL2DB.Op.Record;
using SQL2DB.Language.Queries.Conditions;

namespace SQL2DB.Parser.Generate
{
    internal abstract class StatementGenerator : IStatementGenerator
    {
        /// <summary>
        /// Counts named variable allocations in this generator; unnamed allocations leave it
        /// unchanged.
        /// </summary>
        private int _lastvariablenumber;

        public StatementContext Context { get; }
        protected IStatement BaseStatement { get; }
        public StatementGenerator(StatementContext context, IStatement statement)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            BaseStatement = statement;
        }
        protected virtual bool ShowVerbose 
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(StatementGeneratorTraceFlag));
            }
        }
        public abstract void Generate();
        public override string ToString()
        {
            return GetType().Name;
        }
        protected void Check(bool condition, string message = null)
        {
            RuntimeChecking.Check(condition, message);
        }
        /// <summary>
        /// Logs only when condition is true. The header shows this generator's type name padded to
        /// 30 characters.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }
        /// <summary>
        /// A given name is prefixed with the statement ID and a counter that increments before use,
        /// so statement 7's second named allocation "cnt" becomes $L7_2_cnt. A null name is passed
        /// on unchanged for the context to handle.
        /// </summary>
        protected IVariable AllocateVariable(IDataType datatype, string name = null)
        {
            if (name != null)
            {
                name = "$L" + BaseStatement.ID.ToString() + "_" + (++_lastvariablenumber) + "_" + name;
            }
            return Context.AllocateVariable(datatype, name);
        }
        protected IVariable AllocateBitVariable(string name = null)
        {
            return AllocateVariable(DataTypeFactory.BIT, name);
        }
        /// <summary>
        /// Dispatches on the runtime type, testing Bucket first and then Instruction. Any other
        /// type throws NotSupportedException, and null throws ArgumentNullException.
        /// </summary>
        protected void Emit(object argument)
        {
            if (argument is Bucket)
            {
                Context.Emit(((Bucket)argument));
            }
            else if (argument is Instruction)
            {
                Context.Emit(((Instruction)argument));
            }
            else if (argument != null)
            {
                throw new NotSupportedException("E5032-03: could not emit [" + argument + "].");
            }
            else
            {
                throw new ArgumentNullException(nameof(argument));
            }
        }
        protected void EmitComment(string comment)
        {
            Context.EmitComment(comment);
        }
        /// <summary>
        /// Call this after the input value has been emitted. A conversion is added only when both
        /// arguments are buckets with different type ids. Equal ids add nothing; non-bucket
        /// arguments log a warning and also add nothing.
        /// </summary>
        protected void EmitConvertValue(object output, object input)
        {
            if (output is Bucket left && input is Bucket right)
            {
                if (left.BucketDataType.TypeID != right.BucketDataType.TypeID)
                {
                    Emit(new ConvertValue(left.BucketDataType));
                }
            }
            else
            {
                Log.CreateWarning().WithHeader("W4302-10: expected buckets, got ([" + output + "], [" + input + "]).").Submit();
            }
        }
        /// <summary>
        /// A null condition, or one with no relations, is replaced by the parsed constant 1, so a
        /// value is still emitted where the condition would be.
        /// </summary>
        protected void EmitCondition(AllCondition condition)
        {
            if (condition != null && condition.Relations.Any())
            {
                Emit(condition);   
            }
            else
            {
                Emit(ConstantSyntax.Parse(new SQL2DB.Tokens.Number(1)));
            }
        }
        /// <summary>
        /// For each binding the value comes first, then a conversion to the column's type if it
        /// differs, then CursorSetField, which must follow its value. The data class defaults to
        /// Insert.
        /// </summary>
        protected void EmitCursorSetBindings(CursorOpen cursor, IEnumerable<ColumnValueBinding> pairs, CursorDataClass cls = CursorDataClass.Insert)
        {
            foreach (var v in pairs)
            {
                Emit(v.Value);
                EmitConvertValue(v.Column, v.Value);
                Emit(new CursorSetField(cursor, v.Column, cls));
            }
        }
        /// <summary>
        /// The Check requires every value to be a VariableAssignment. Each value is then emitted
        /// before its VariableSet, whose Balance of -1 takes that value.
        /// </summary>
        protected void EmitAssignments(IEnumerable<Bucket> values)
        {
            Check(values.All(e => e is VariableAssignment));

            foreach (var v in values.OfType<VariableAssignment>())
            {
                Emit(v.Value);
                Emit(new VariableSet(v.Variable));
            }
        }
        /// <summary>
        /// Values are emitted in reverse between RecordBegin and RecordEnd, so for a, b, c the
        /// order is c, b, a. A VariableAssignment contributes only its Value.
        /// </summary>
        protected void EmitRecord(IEnumerable<Bucket> values)
        {
            Emit(new RecordBegin()); 
            
            foreach (var v in values.Reverse())
            {
                if (v is VariableAssignment va)
                {
                    Emit(va.Value);
                }
                else 
                {
                    Emit(v);
                }
            }
            Emit(new RecordEnd());
        }
        protected void EmitVariableSet(IVariable variable, int value)
        {
            Emit(new VariableWrite(variable, value));
        }
        protected void EmitVariableGet(IVariable variable)
        {
            Emit(new VariableGet(variable));
        }
        /// <summary>
        /// Pushes the constant, then the variable through VariableGet, and compares them as the
        /// variable's data type. The bucket overload below does the same with a bucket in place of
        /// the constant.
        /// </summary>
        protected void EmitVariableCompareEqual(IVariable variable, int value)
        {
            Emit(new LoadInt32(value));
            Emit(new VariableGet(variable));
            Emit(BinaryOperation.CompareEqual(variable.DataType));
        }
        protected void EmitVariableCompareEqual(IVariable variable, Bucket value)
        {
            Emit(value);
            Emit(new VariableGet(variable));
            Emit(BinaryOperation.CompareEqual(variable.DataType));
        }
        protected Label CreateLabel(string tag)
        {
            return Context.CreateLabel(tag);
        }
        /// <summary>
        /// Builds L&lt;id&gt;_&lt;text&gt; and appends _&lt;j&gt; only when j is zero or more. For
        /// example, statement 7 with text loop and j 2 gives L7_loop_2; the default -1 gives
        /// L7_loop.
        /// </summary>
        protected Label CreateStatementLabel(string text, int j = -1)
        {
            return CreateLabel("L" + BaseStatement.ID.ToString() + "_" + text + (0 <= j ? "_" + j.ToString() : ""));
        }
        protected void SetLabel(Label label)
        {
            Context.SetLabel(label);
        }
    }
}
