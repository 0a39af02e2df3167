using System.Collections.Generic;
using System.Linq;
using SQL2DB.Conversion;
using SQL2DB.Exceptions;
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Stack;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// Operands joined left to right by binary operators of one priority, as in a + b - c. The
    /// code pushes the first operand, then each further operand followed by its operation, so
    /// a + b - c gives a b + c -. Operands of another type id are converted like the operands of
    /// a relation; where the value so far is the one to convert, its conversion is emitted before
    /// the next operand.
    /// </summary>
    internal abstract class OperatorChain : Bucket, IGenerateCode, IBucketContainer
    {
        private readonly List<Bucket> _operands = new List<Bucket>();
        private readonly List<Operator> _operators = new List<Operator>();
        private IDataType[] _convertbefore;

        protected void Append(Operator op, Bucket operand)
        {
            _operators.Add(op);
            _operands.Add(operand);
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants() => _operands;

        protected override bool GetIsConstant() => _operands.All(o => o.IsConstant);

        public override void Validate(ISQLResolutionContext nc)
        {
            _convertbefore = new IDataType[_operands.Count];
            _operands[0] = nc.ValidateBucket(_operands[0]);
            IDataType type = _operands[0].BucketDataType;
            for (int i = 1; i < _operands.Count; i++)
            {
                Bucket left = new Bucket(type);
                Bucket right = nc.ValidateBucket(_operands[i]);
                if (type.TypeID != right.BucketDataType.TypeID)
                {
                    if (!new AutomaticTypeConversion().Implement(ref left, ref right))
                    {
                        throw new IncompatibleDataTypeException("E4195-06: conversion required: "
                            + type.GetReparseableString() + ", "
                            + right.GetDataType().GetReparseableString()
                            + " in " + this.GetReparseableString());
                    }
                    if (left is ImplicitConversion)
                    {
                        _convertbefore[i] = left.BucketDataType;
                    }
                }
                _operands[i] = right;
                type = right.BucketDataType;
            }
            SetDataType(type);
        }

        public override void AllocateVariables(StatementContext context)
        {
            foreach (var operand in _operands)
            {
                operand.AllocateVariables(context);
            }
        }

        public void Emit(StatementContext context)
        {
            context.Emit(_operands[0]);
            for (int i = 1; i < _operands.Count; i++)
            {
                if (_convertbefore?[i] is IDataType to)
                {
                    context.Emit(new ConvertValue(to));
                }
                context.Emit(_operands[i]);
                context.Emit(new BinaryOperation(_operators[i], _operands[i].BucketDataType));
            }
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            _operands[0].GetReparseableString(sb);
            for (int i = 1; i < _operands.Count; i++)
            {
                sb.Append(" " + _operators[i].GetReparseableString() + " ");
                _operands[i].GetReparseableString(sb);
            }
        }
    }
}
