using System;

namespace SQL2DB.Tokens
{
    /// <summary>
    /// A built-in function name that stands for an aggregate; AggregateType is the aggregate
    /// function bucket the parser creates for it.
    /// </summary>
    internal interface IAggregateFunctionName
    {
        public Type AggregateType { get; }
    }
}
