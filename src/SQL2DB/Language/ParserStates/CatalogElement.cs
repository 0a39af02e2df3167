/*
 * Parser state with an empty constructor, adding nothing to its base.
 */
using SQL2DB.Exceptions;
using SQL2DB.Language.Abstract;
using SQL2DB.Tokens;

namespace SQL2DB.Language.ParserStates
{
	internal class CatalogElement
		: SQLParserState
	{
		public CatalogElement()
		{
		}
	}
}
