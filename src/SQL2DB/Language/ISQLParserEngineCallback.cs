using System.Collections.Generic;
using SQL2DB.Interfaces;
using SQL2DB.Parser;

namespace SQL2DB.Language
{
    /// <summary>
    /// The engine the parser works for: it compiles SQL text that the parser meets on its way, for
    /// example the stored text of a procedure the schema lists by name only.
    /// </summary>
    internal interface ISQLParserEngineCallback
    {
        public IDataEngineCodelet GenerateDynamicCode(IEnumerable<IParameterInfo> parameters, string sql, SQLParserOptions options);
    }
}
