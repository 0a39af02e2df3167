/*
 * These are the comparison operators that expose an argument kind for index planning.
 * GetKind(permutation) says which kind of key or bound the compared value gives: permutation 0
 * yields one kind and any other value the opposite one. The ordering operators also override Flip
 * to the comparison with the reverse direction. Inequality exposes no argument kind and keeps the
 * default Flip.
 */
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using SQL2DB.QueryPlanning;
using Common;

namespace SQL2DB.LogicalSchema.Operators
{
    using SQL2DB.LogicalSchema.Operators.Abstract;

    sealed class IdentityOperator : Operator
    {

    }

    class CompareEqualityOperator : CompareOperator, IOperatorArgumentKind
    {
        /// <summary>
        /// Equality yields a key argument for every permutation, because swapping the operands does
        /// not change its meaning.
        /// </summary>
        public ArgumentKind GetKind(int permutation)
        {
            return new KeyArgument();
        }

    }

    class CompareInequalityOperator : CompareOperator
    {
    }

    class CompareLessOperator : CompareOperator, IOperatorArgumentKind
    {
        /// <summary>
        /// For example, with permutation 0 the result is an exclusive upper bound, and with 1 (or
        /// any nonzero value) an exclusive lower bound. This is the same swap that Flip to
        /// CompareGreaterOperator expresses.
        /// </summary>
        public ArgumentKind GetKind(int permutation)
        {
            if (permutation == 0)
            {
                return new UpperExclusiveBoundArgument();
            }
            return new LowerExclusiveBoundArgument();
        }
        /// <summary>
        /// Less than becomes greater than when the operands are exchanged: a &lt; b is the same as
        /// b &gt; a.
        /// </summary>
        public override IOperator Flip()
        {
            return new CompareGreaterOperator();
        }
    }

    class CompareLessEqualOperator : CompareOperator, IOperatorArgumentKind
    {
        /// <summary>
        /// Inclusive counterpart of CompareLessOperator: permutation 0 gives an inclusive upper
        /// bound, and any other value an inclusive lower bound.
        /// </summary>
        public ArgumentKind GetKind(int permutation)
        {
            if (permutation == 0)
            {
                return new UpperInclusiveBoundArgument();
            }
            return new LowerInclusiveBoundArgument();
        }

        public override IOperator Flip()
        {
            return new CompareGreaterEqualOperator();
        }
    }

    class CompareGreaterEqualOperator : CompareOperator, IOperatorArgumentKind
    {
        /// <summary>
        /// Mirror of CompareLessEqualOperator.GetKind: permutation 0 gives an inclusive lower
        /// bound, and any other value an inclusive upper bound.
        /// </summary>
        public ArgumentKind GetKind(int permutation)
        {
            if (permutation == 0)
            {
                return new LowerInclusiveBoundArgument();
            }
            return new UpperInclusiveBoundArgument();
        }

        public override IOperator Flip()
        {
            return new CompareLessEqualOperator();
        }
    }

    class CompareGreaterOperator : CompareOperator, IOperatorArgumentKind
    {
        /// <summary>
        /// Permutation 0 gives an exclusive lower bound, and any other value an exclusive upper
        /// bound, matching its flip to CompareLessOperator.
        /// </summary>
        public ArgumentKind GetKind(int permutation)
        {
            if (permutation == 0)
            {
                return new LowerExclusiveBoundArgument();
            }
            return new UpperExclusiveBoundArgument();
        }
        public override IOperator Flip()
        {
            return new CompareLessOperator();
        }
    }
}
