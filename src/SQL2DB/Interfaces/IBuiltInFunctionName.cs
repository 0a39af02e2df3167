using System;

namespace SQL2DB.Interfaces
{
    /// <summary>
    /// No access modifier, so the interface is internal to its assembly.
    /// </summary>
    interface IBuiltInFunctionName
    {
        Boolean IsAggregate { get; }
        Type AggregateType { get; }
    }
}
