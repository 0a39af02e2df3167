/*
 * Parser state that declares no members of its own beyond the general SQL parser state it derives
 * from.
 */
using Common;
using SQL2DB.Language.DML;
using SQL2DB.Exceptions;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Statements;
using SQL2DB.Tokens;
using Op = SQL2DB.Op;
using SQL2DB.Language.DQL;
using SQL2DB.Op.Load;

namespace SQL2DB.Language.ParserStates
{
    using System.Diagnostics.Metrics;
    using SQL2DB.Diagnostics;
    using SQL2DB.LogicalSchema;

    internal class Initial : SQLParserGeneralState
	{ }
}
