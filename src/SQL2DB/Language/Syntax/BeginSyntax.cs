/*
 * Parses a BEGIN … END block into a StatementList, validating each parsed statement against the
 * nearest resolution context on the parser stack.
 */
using System;
using System.Linq;
using SQL2DB.Exceptions;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements;
using SQL2DB.Parser;
using SQL2DB.Tokens;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Syntax
{
    class BeginSyntax : ISQLSyntax
    {
        #region Public Methods

        public object Parse(ISQLParserContext reader)
        {
            var result = new StatementList();
            // First throws if no resolution context is on the parser stack.
            var nc = reader.StackElements.OfType<ISQLResolutionContext>().First();
            while (!reader.Match(typeof(END)))
            {
                var stmt = reader.ParseStatement();
                try
                {
                   result.AddObject(nc.Validate(stmt));
                }
                catch (StatusException)
                {
                    // StatusException passes through unchanged; any other failure is wrapped in a
                    // ParserException that keeps the original as its inner exception.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new ParserException("E2049-50: SQL statement parsing error.", ex);
                }
            }
            // Consumes the END token that ended the loop.
            reader.Read();
            return result;
        }
        #endregion
    }
}
