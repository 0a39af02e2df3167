/*
 * Plain result holder for one engine execution: the record sets, an error if one was captured, and
 * any messages produced.
 */
using System;
using System.Collections.Generic;
using SQL2DB.Interfaces;
using SQL2DB.Records;

namespace SQL2DB.Engine
{
    internal class EngineExecuteResult : IDataEngineResult
    {
        public IReadOnlyList<RecordSet> RecordSets { get; set; }
        public Exception Error { get; set; }
        public IReadOnlyList<IDataEngineMessage> Messages { get; set; }

        public EngineExecuteResult()
        {
        }
    }
}
