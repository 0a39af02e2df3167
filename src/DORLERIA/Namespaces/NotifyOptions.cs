/*
 * Listener options; Tree is a shared instance that also observes children.
 */
namespace DORLERIA.Namespaces;

public class NotifyOptions
{
	public bool IncludeChildren { get; set; }

	public readonly static NotifyOptions Tree = new NotifyOptions() { IncludeChildren = true };
}
