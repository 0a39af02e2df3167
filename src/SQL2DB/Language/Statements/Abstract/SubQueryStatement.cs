/*
 * Represents a sub-query bound to a parent statement, with which it registers itself at
 * construction, so the parent must not have been validated yet. Once flagged as part of a nested
 * iteration, it emits no code of its own and builds no query plan.
 */
using System;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Diagnostics;
using SQL2DB.Language.DML;


namespace SQL2DB.Language.Statements.Abstract
{
    internal abstract class SubQueryStatement : DataQueryStatement, SQL2DB.LogicalSchema.ISubQueryStatement
    {
        public bool IsPartOfNestedIteration { get; private set; }


        public sealed override DataStatement ParentStatement { get; }
        
        public SubQueryStatement(DataStatement parent)
            : base()
        {
            this.ParentStatement = (parent == null)
                ? throw new ArgumentNullException("parent")
                : parent;

            this.ParentStatement.AddSubQuery(this);
        }

        /// <summary>
        /// Can be flagged only once, since a second call fails the runtime check; the return value
        /// is always true.
        /// </summary>
        public bool MakePartOfNestedIteration()
        {
            RuntimeChecking.Check(!this.IsPartOfNestedIteration);

            this.IsPartOfNestedIteration = true;
            return true;
        }

        public override void Emit(StatementContext context)
        {
            if (this.IsPartOfNestedIteration == false)
            {
                base.Emit(context);
            }
        }

    }



}
