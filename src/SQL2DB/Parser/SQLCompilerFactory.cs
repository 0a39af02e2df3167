/*
 * Each CreateParser call returns a new SQLCompiler, passing through the optional engine, which
 * must implement ISQLParserEngineCallback when it is not null.
 */
using Common;

using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;


namespace SQL2DB.Parser
{
 /// <summary>
 /// Pluggable service instantiated by
 /// SQL2DB.ApplicationHost().CreateParser().
 /// </summary>
 [IncludeType(typeof(SQLParserCommonExtensions))]
 public sealed class SQLCompilerFactory
 {
   public ISQLCompiler CreateParser(object engine = null)
   {
     return new SQLCompiler(engine);
   }
 }
}
