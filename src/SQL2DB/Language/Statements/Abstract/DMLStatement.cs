using SQL2DB.Diagnostics;
using SQL2DB.Language.Queries;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Statements.Abstract
{
	/// <summary>
    /// Base class for execution statements manipulating data.
    /// </summary>
    internal abstract class DMLStatement : DataStatement
	{
	}
}
