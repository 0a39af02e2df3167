/*
 * Base shared by tagged and untagged lists of groups.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
	public abstract class TopLevelList : ConditionList
	{
		protected TopLevelList() { }
	}
}
