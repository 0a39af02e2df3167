/*
 * Disposable front end to a data engine: Open readies it, connections are opened and closed as
 * untyped handles, commands run with optional execute options, and engine code can be generated
 * from SQL or fetched per procedure.
 */
using System;
using System.Collections.Generic;

using SQL2DB.BlockDevices;
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.DataSchema;

namespace SQL2DB
{
    public interface IDataEngineAdapter : IDisposable
    {
        bool UnMountOnClose { get; set; }
        bool IsOpen { get; }
        void Open();

        /// <summary>
        /// The returned handle is what CloseConnection takes back.
        /// </summary>
        Object OpenConnection();
        void CloseConnection(Object lc);

        /// <summary>
        /// Options default to null when omitted.
        /// </summary>
        IDataEngineResult Execute(
            Object command,
            EngineExecuteOptions options = null);

        IDataEngineCodelet GenerateDynamicCode(
            IEnumerable<IParameterInfo> parameters,
            String sql,
            Parser.SQLParserOptions options);

        IDataEngineCodelet GetProcedureCodelet(String argument);

        void SetOption(String name, String value);
        void SetTraceOption(String name, Int32 value);
        void SetCredential(Object argument);

        void Close();
    }
}
