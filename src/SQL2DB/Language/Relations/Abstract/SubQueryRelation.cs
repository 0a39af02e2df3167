/*
 * Base for relations over an inner DataQueryStatement. Validation and variable allocation are
 * passed on to the inner query, and search arguments come from its condition. Code generation
 * emits the whole query, except for a subquery that is part of a nested iteration, which gets only
 * the subclass's condition code.
 */
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Relations.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.QueryPlanning;
using System;
using System.Collections.Generic;

namespace SQL2DB.Language.Relations.Abstract;

internal abstract class SubQueryRelation : Relation, ISearchArgumentSource
{
    #region Properties

    /// <summary>
    /// because iteration is generated as postfix code, the parent must change.
    /// </summary>
    internal Iteration? Iteration { get; set; }

    /// <summary>
    /// The inner query of the relation.
    /// </summary>
    public DataQueryStatement Query { get; }

    #endregion Properties

    protected abstract void EmitCondition(StatementContext context, SubQueryStatement subquery);
    #region Implementation

    public SubQueryRelation(DataQueryStatement select)
    {
        // A null query is rejected here, so the other members can use Query without checking for
        // null.
        Query = select ?? throw new ArgumentNullException(nameof(select));
    }

    public IEnumerable<ISearchArgument> QuerySearchArguments()
    {
        ISearchArgumentSource? sasource = Query.Condition;
        // A query without a condition yields no search arguments.
        if (sasource != null)
        {
            foreach (ISearchArgument sa in sasource.QuerySearchArguments())
            {
                yield return sa;
            }
        }
    }

    #endregion Implementation

    #region Overrides

    public override void AllocateVariables(StatementContext context)
    {
        this.Query.AllocateVariables(context);
    }

    public override void Validate(ISQLResolutionContext ns)
    {
        this.Query.Validate(ns);
    }

    public override void Emit(StatementContext context)
    {
        // Only subqueries in a nested iteration take the EmitCondition path; every other query is
        // emitted in full.
        if (this.Query is SubQueryStatement sq && sq.IsPartOfNestedIteration)
        {
            EmitCondition(context, sq);
        }
        else
        {
            context.Emit(this.Query);
        }
    }

    #endregion
}
