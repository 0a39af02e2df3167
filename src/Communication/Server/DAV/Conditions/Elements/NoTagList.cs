/*
 * Untagged list of condition groups; Extend appends another list's groups after its own.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
	public sealed class NoTagList : TopLevelList
	{
		internal NoTagList(SimpleConditionList list)
		{
			_elements.Add(list);
		}

		internal NoTagList Extend(NoTagList other)
		{
			_elements.AddRange(other.Elements);
			return this;
		}
	}
}
