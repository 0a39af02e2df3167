/*
 * Compiled SQL unit: command code and query plan bytes, source text, syntax object, listing and
 * parameter list.
 */
using System;
using System.Collections.Generic;
using SQL2DB.LogicalSchema;
using SQL2DB.Language;

namespace SQL2DB.Interfaces
{
    public interface IDataEngineCodelet
    {
        Byte[] CommandCode { get; }
        Byte[] QueryPlan { get; }
        String SQLText { get; }
        Object SyntaxObject { get; }
        String Listing { get; }

        IEnumerable<IParameter> Parameters { get; }
    }
}
