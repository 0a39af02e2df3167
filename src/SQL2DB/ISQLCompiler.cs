/*
 * Parses schema and SQL text, exposes a catalog, generates dynamic code from compiler parameters,
 * and produces C source from an untyped parsed object; environment variables are requested through
 * an event.
 */
using System;

using Common;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;

namespace SQL2DB
{
    public interface ISQLCompiler
    {
        String OutputDirectory { get; set; }
		String FileName { get; set; }

        ICatalog Catalog { get; }

        /// <summary>
        /// Raised when parsing needs an environment variable value.
        /// </summary>
        event SQLParserVariableEventHandler EnvironmentVariableRequested;

        void ParseSchema(String sqltext);

        IDataEngineCodelet GenerateDynamicCode(Parser.SQLCompilerParameters cgp);

        Object ParseSQLText(String sqltext);

        String GenerateCSourceCode(Object bucket);
    }
}
