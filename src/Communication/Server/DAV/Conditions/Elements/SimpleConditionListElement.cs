/*
 * Base for leaf conditions: state tokens, entity tags and inversions.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
	public abstract class SimpleConditionListElement : ConditionListElement
	{
		protected SimpleConditionListElement() { }
	}
}
