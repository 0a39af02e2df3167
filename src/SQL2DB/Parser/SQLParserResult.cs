/*
 * Holds a compiled statement's output. GenerateDynamicCode fills it field by field, while the
 * IProcedure constructor takes the syntax object, byte code, parameters and SQL text from the
 * procedure. That constructor puts the procedure's query plan text into Listing, so QueryPlan
 * stays unset.
 */
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;

using System.Collections.Generic;

namespace SQL2DB.Parser
{
 class SQLParserResult : IDataEngineCodelet
 {
   public byte[] CommandCode { get; set; }
   public byte[] QueryPlan { get; set; }
   public string SQLText { get; set; }
   public object SyntaxObject { get; set; }
   public string Listing { get; set; }
   public IEnumerable<IParameter> Parameters { get; set; }

   public SQLParserResult()
   {
   }
   
   public SQLParserResult(IProcedure procedure)
   {
     SyntaxObject = procedure;
     CommandCode = procedure.GetByteCode();
     Parameters = procedure.Parameters;
     SQLText = procedure.SQLText;
     Listing = procedure.GetQueryPlan();
   }
 }
}
