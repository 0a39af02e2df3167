/*
 * Declares an abstract base with no members and two subclasses; only the snapshot variant carries
 * data, a label that defaults to null.
 */
namespace DORLERIA.Interfaces
{
	public abstract class ChangeSetPublishParameters
	{

	}

	public class ChangeSetDefaultPublishParameters : ChangeSetPublishParameters
	{

	}

	public class ChangeSetSnapshotParameters : ChangeSetPublishParameters
	{
		public string Label = null;

	}
}
