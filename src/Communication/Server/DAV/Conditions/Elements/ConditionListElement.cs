/*
 * Abstract base for anything a condition list may hold.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
	public abstract class ConditionListElement : ConditionElement
	{
		protected ConditionListElement() { }
	}
}
