/*
 * Outcome of an engine execution: read-only lists of record sets and messages, plus an exception
 * for errors.
 */
using System;
using System.Collections.Generic;

using SQL2DB.BlockDevices;

using SQL2DB.Records;
using Common;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Interfaces
{
    public interface IDataEngineResult
    {
        IReadOnlyList<RecordSet> RecordSets { get; }
        IReadOnlyList<IDataEngineMessage> Messages { get; }
        Exception Error { get; }
    }
}
