/*
 * Base for SQL aggregate functions written as NAME(arg) or NAME(*). Validation runs once: it
 * registers the function with its DataQueryStatement and takes the data type from the validated
 * argument. Code generation has three parts: a start value (NULL by default), an accumulator step
 * that each subclass supplies, and a final Emit that reads the owning Aggregate's variable.
 */
using System;
using System.Collections.Generic;
using SQL2DB.Factory;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Extensions;

using Common;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Variables;
using SQL2DB.Op.Load;

namespace SQL2DB.Language.Queries
{
    /// <summary>
    /// ANSI style aggregates.
    /// </summary>
    internal abstract class AggregateFunction : Bucket, IGenerateCode, IBucketContainer
    {
        #region Properties

        public Aggregate? Aggregate { get; set; }
        public Bucket? Argument { get; set; }
        public override bool IsAggregateResult => true;
        public string Name { get; set; }

        #endregion Properties

        public AggregateFunction()
        {
            // The SQL name comes from the runtime class name, so a subclass named SumFunction gets
            // the name SUM.
            this.Name = GetType().Name.TrimSuffix("Function").ToUpper();
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants()
        {
            if (this.Argument != null)
            {
                yield return this.Argument;
            }
        }

        #region Overrides

        /// <summary>
        /// This flag keeps the aggregate from being registered with the statement twice when
        /// validation reaches it more than once.
        /// </summary>
        bool _validated = false;

        public override void Validate(ISQLResolutionContext nc)
        {
            if (!_validated)
            {
                // Aggregates are accepted only when the resolution context is a
                // DataQueryStatement; any other context throws.
                if (nc is DataQueryStatement ds)
                {
                    ds.AddAggregate(this);

                    if (this.Argument != null)
                    {
                        this.Argument = nc.ValidateBucket(Argument);
                        // Without an argument (the * form), the data type is left unchanged.
                        base.SetDataType(Argument.GetDataType());
                    }
                }
                else
                {
                    throw new NotSupportedException("E4211-08: aggregate not supported in ["
                        + nc + "].");
                }

                _validated = true;
            }
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Write(this.Name.ToUpper());
            sb.Write("(");
            // A null Argument is written as *, which gives NAME(*).
            sb.Write((object?)this.Argument ?? "*");
            sb.Write(")");
        }
        #endregion Overrides

        /// <summary>
        /// Subclasses may override this to push a different start value;
        /// Aggregate.EmitInitialization stores whatever is pushed here into its variable.
        /// </summary>
        public virtual void EmitInitialization(StatementContext context)
        {
            context.Emit(new LoadNull());
        }

        public abstract void EmitAccumulator(StatementContext context);

        public void Emit(StatementContext context)
        {
            // Reads the accumulated value. Aggregate is set by the Aggregate constructor, and its
            // Variable must be assigned before code generation.
            context.Emit(new VariableGet(this.Aggregate!.Variable!));
        }
    }
}
