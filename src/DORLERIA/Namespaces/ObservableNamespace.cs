using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DORLERIA.Namespaces;

public class ObservableNamespace : RootNamespace 
{
	/// <summary>
	/// Only child-including observers are notified in TriggerNotifications.
	/// </summary>
	private object _lockobj = new object(); // guards the observer trees.

	private ObserverTree _observers = new ObserverTree();
	private ObserverTree _treeobservers = new ObserverTree();

	public ObservableNamespace() : base() { }

	public object AddNotificationListener(string[] path, NotifyOptions? options, NamespaceEventHandler handler)
	{
		// parallel write changes can occur, so a lock if needed even in the case of reads.
		lock (_lockobj) 
		{
			options = options ?? new NotifyOptions();

			ObserverTree tree = (options.IncludeChildren)? _treeobservers : _observers;

			// One observer per path; more handlers on the same path share it.
			var observer = tree.Get(path); // get the observer on exactly this path.	

			// create the observer if it wasn't found...
			if (observer == null) 
			{
				observer = new NamespacePathObserver(path);
				tree.Set(path, observer);
			}

			// set up a handler...
			observer.Handler += handler;

			// done...
			return observer;
		}
	}
	public void RemoveNotificationListener(object? handle, NamespaceEventHandler handler)
	{
		NamespacePathObserver obs = (NamespacePathObserver)handle!;

		// crude but effective...
		lock (_lockobj) 
		{
			var topob = _observers.Get(obs.Path);
			// return if this handler has already been removed down in namespace observing...
			if (topob != obs && _treeobservers.Get(obs.Path) != obs) return;

			obs.Handler -= handler;
		}
	}

	// bundle changes in a provided write context
	internal override void TriggerNotifications(WriteContext? root)
	{		
		HashSet<NamespacePathObserver> triggerlist = new HashSet<NamespacePathObserver>();

		lock (_lockobj) 
		{
			// walk down the change-sets...
			foreach (var n in root!.Notifications)
			{
				var queuedwrite = n.Write;
				var path = queuedwrite.Path;
				int count = path.Count();

				Log.Trace("[TriggerNotifications] {0}", PathOperations.CombineNames(path));

				// loop down the observer tree (from the top) and queue the matching change with each observer along the path.
				_treeobservers.ForAllAlong(path, (int depth, NamespacePathObserver observer)=> {

					// get the relevant change-set
					var ancestor = queuedwrite.GetAncestor(count-depth);

					if (ancestor.OutputChange != null) 
					{
						if (observer.Queue(ancestor.OutputChange))
						{
							triggerlist.Add(observer);
						}
					}
				}, 0);
			} 
		}

		// have to defer the call to the handler to avoid re-entrant lock on root.
		foreach (var observer in triggerlist)
		{
			// trigger the observer
			observer.Trigger();
		}
	}

	private class ObserverTree : Common.Tree<NamespacePathObserver> {}
}
