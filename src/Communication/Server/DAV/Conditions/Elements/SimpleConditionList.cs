/*
 * One parenthesised group of conditions; Extend appends in place and returns this instance.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
	public class SimpleConditionList : ConditionList
	{
		public SimpleConditionList(ConditionListElement e) => _elements.Add(e);

		public SimpleConditionList Extend(ConditionListElement e)
		{
			_elements.Add(e);
			return this;
		}
	}
}
