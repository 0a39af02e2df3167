/*
 * Condition groups bound to one resource state token; Extend adds a NoTagList's groups, and Path
 * is never set by this class.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
	public sealed class TaggedList : TopLevelList
	{
		public StateToken Resource { get; private set; }

		public string[] Path { get; set; }

		public TaggedList(StateToken resource) => Resource = resource;

		public TaggedList Extend(NoTagList e)
		{
			_elements.AddRange(e.Elements);
			return this;
		}

		public override string ToString() => Resource?.ToString() + " " + base.ToString();
	}
}
