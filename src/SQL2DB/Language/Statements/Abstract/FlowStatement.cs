namespace SQL2DB.Language.Statements.Abstract
{
	/// <summary>
    /// Root class for all classes that implement control flow statements.
    /// </summary>
    internal abstract class FlowStatement : Statement
	{
	}
}
