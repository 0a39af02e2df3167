using DORLERIA.Changes;
using DORLERIA.Extensions;

namespace DORLERIA.Namespaces;

// this is a single entry on an observer tree.
class NamespacePathObserver
{
	// changes associated with this observer..
	private RootNamespace? _changes;

	// path associated with this change
	public string[] Path { get; private set; }
	public bool IsEmpty => Handler == null;

	public NamespacePathObserver(string[] path)
	{
		Path = path;
	}
	/// <summary>
	/// Returns true only for the first change queued since the last trigger, so each observer is
	/// triggered once per batch.
	/// </summary>
	public bool Queue(Change c)
	{
		// result true implies trigger is needed.
		bool result = false;
		lock (_lockobj) 
		{	
			// this will be triggered if there were no changes.
			if ((result = _changes == null))
			{
				// create an DORLERIA root just for this observer
				_changes = new RootNamespace();
			}

			// for now, wrap the change into ChangeSet..
			ChangeSet changes = ChangeSetFactory.CreateChangeSet().WithElement(c);

			// and write it into the namespace added to the list of changes.
			_changes.Write(changes, null);
		}
		return result;
	}

	/// <summary>
	/// Reports every queued change in one event, then clears the queue so the next Queue call
	/// returns true again.
	/// </summary>
	public void Trigger()
	{
		// note that handler can be null because it may have been unregistered in the time between the queue operatons and the trigger operations.
		if (Handler != null && _changes != null)
		{		
			lock (_lockobj) 
			{
				// get the changes to report...
				var changes = _changes.Read(null);

				// call the handler...
				Handler.Invoke(this,new NamespaceEventArgs( NamespaceEventCode.NotifyChange, changes));
				
				// release the changeset...
				_changes = null;
			}
		}
	}
	
	public event NamespaceEventHandler ? Handler;

	private object _lockobj = new object();
}
