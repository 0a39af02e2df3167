/*
 * Adds nothing to DataQueryStatement; insert validation casts its resolved source to this type.
 */
using SQL2DB.Language.Statements.Abstract;

namespace SQL2DB.Language.DQL
{
	internal class SelectStatement
		: DataQueryStatement
	{
	}
}
