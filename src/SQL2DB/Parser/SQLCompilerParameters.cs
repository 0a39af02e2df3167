/*
 * Carries one GenerateDynamicCode request: the SQL text, options, query parameters and source URI.
 * A null Options or null Parameters falls back to a default.
 */
using SQL2DB.Interfaces;

using System.Collections.Generic;

namespace SQL2DB.Parser
{
 public class SQLCompilerParameters
 {
   public string SQLText;
   public SQLParserOptions Options;
   public IEnumerable<IParameterInfo> Parameters;
   public string SourceFileURI;
 }
}
