/*
 * Compares two operands with an operator. Validation resolves both sides; when their type IDs
 * differ, it applies automatic conversion to both or throws. Search arguments are built once,
 * lazily: one for each side that is a query column, pairing that column with the other side and
 * flipping the operator when the column is on the right. Code generation pushes the left operand,
 * then the right, then a binary operation typed by the left side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQL2DB.Conversion;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Queries.Conditions;
using SQL2DB.Language.Relations.Abstract;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Stack;
using SQL2DB.Op.Variables;
using SQL2DB.QueryPlanning;

namespace SQL2DB.Language.Relations;

/// <summary>
/// Arithmetic comparison relation.
/// </summary>
internal class BinaryRelation : Relation, ISearchArgumentSource, ISearchArgumentOrigin, IBucketContainer
{
    private Bucket Left;
    private Bucket Right;
    /// <summary>
    /// Computed on first read and then cached, so later changes to Left or Right do not show up in
    /// it.
    /// </summary>
    private readonly Lazy<ISearchArgument[]> _searcharguments;
    public IOperator Op { get; }
    /// <summary>
    /// Set once through SetConveredByKeyArgument; a non-null value makes IsCovered true.
    /// </summary>
    private ISearchArgument? _coveringargument;


    protected ISearchArgument[] SearchArguments => _searcharguments.Value;

    public bool IsCovered => _coveringargument != null;

    public BinaryRelation(Bucket left, Bucket right, IOperator op)
    {
        Left = left ?? throw new ArgumentNullException();
        Right = right ?? throw new ArgumentNullException();
        Op = op;

        _searcharguments = new Lazy<ISearchArgument[]>(() => ValidateSearchArguments().ToArray());
    }

    IEnumerable<Bucket> IBucketContainer.GetDescendants()
    {
        return new Bucket[] { Left, Right };
    }

    public override void Validate(ISQLResolutionContext nc)
    {
        // return the same if already a bucket.
        this.Left = nc.ValidateBucket(this.Left);
        this.Right = nc.ValidateBucket(this.Right);

        // Conversion is tried only on a type ID mismatch; Implement may replace Left and Right
        // through ref.
        if (Left.BucketDataType.TypeID != Right.BucketDataType.TypeID)
        {
            AutomaticTypeConversion actc = new AutomaticTypeConversion();
            bool success = actc.Implement(ref this.Left, ref this.Right);

            if (!success)
            {
                throw new IncompatibleDataTypeException("E4195-05: conversion required: "
                    + this.Left.GetDataType().GetReparseableString()
                    + ", " 
                    + this.Right.GetDataType().GetReparseableString()
                    + " in " + this.GetReparseableString());
            }
        }
    }

    public IEnumerable<ISearchArgument> QuerySearchArguments()
    {
        return this.SearchArguments;
    }

    private IEnumerable<ISearchArgument> ValidateSearchArguments()
    {
        // Operators that do not supply argument kinds yield no search arguments at all.
        if(this.Op is IOperatorArgumentKind op)
        {
            Bucket[] args = new Bucket[] { Left, Right };

            // Example: for a = 5 where a is a query column, i is 0, other is 5 and the operator is
            // kept. For 5 < a, i is 1 and the flipped operator is used because the column is on
            // the right. If both sides are columns, two arguments are produced.
            for (int i = 0; i < 2; ++i)
            {
                if (args[i] is IQueryColumn col)
                {
                    // (i + 1) % 2 picks the opposite side: 0 gives 1, and 1 gives 0.
                    Bucket other = args[(i + 1) % 2];
                    ArgumentKind kind = op.GetKind(i);
                    IOperator theop = (i == 0 ? this.Op : this.Op.Flip());

                    ISearchArgument sa = new SearchArgument(col, other, kind, theop, this);

                    yield return sa;
                }
            }
        }
    }
    
    public void SetConveredByKeyArgument(ISearchArgument argument)
    {
        // A relation can be covered by only one argument; a second call fails the runtime check.
        RuntimeChecking.Check(_coveringargument == null);
        _coveringargument = argument;
    }

    #region Implementation

    protected override bool GetIsConstant()
    {
        // The relation is constant only when both operands are.
        return this.Left.IsConstant && this.Right.IsConstant;
    }
    #endregion Implementation

    #region Code Generation

    public override void Emit(StatementContext context)
    {
        context.Emit(this.Left);
        context.Emit(this.Right);
        // The operation is typed by Left alone, relying on Validate having matched the type IDs or
        // converted the operands.
        context.Emit(new BinaryOperation(this.Op, this.Left.BucketDataType));
    }
    #endregion Code Generation

    public override void AllocateVariables(StatementContext context)
    {
        Left.AllocateVariables(context);
        Right.AllocateVariables(context);
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
        Left.GetReparseableString(sb);
        // The operator is padded with single spaces, as in a = 5.
        sb.Append(" " + this.Op.GetReparseableString() + " ");
        Right.GetReparseableString(sb);
    }
}
