/*
 * An abstract parser state with two empty subclasses, ExistsSubQuery and InSubQuery.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.Abstract;
using SQL2DB.Tokens;

namespace SQL2DB.Language.ParserStates
{
	internal abstract class SubQuery
		: SQLParserState
	{
	}

	internal class ExistsSubQuery
		: SubQuery
	{}

	internal class InSubQuery
		: SubQuery
	{}
}
