using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using DORLERIA.Notifications.Abstract;

namespace DORLERIA.Notifications
{
	/// <summary>
	/// Provides for notification registration and dispatching.
	/// </summary>
	//
	public class NotificationDispatcher: StatefulObject
	{
		// Notification routing summary:
		// Client raises event using Dispatcher.
		// Dispatcher enqueues event and triggers QueueFork.
		// Dispatcher uses QueueFork to process event.
		// Dispatcher processes event handlers, gets list of acquirers.
		// Dispatcher creates tasks to process acquirers and responds to all completion.
		// Dispatcher completes original event.
		// Dispatcher receives acquired events from acquirers.
		// Dispatcher fires acquired event.
		//
		// Acquirer registers interest in events with dispatcher.
		// Dispatcher stores and searches its acquirer table for matches.
		// Acquirer may forward events in any arbitrary way.
		//
		// Dispatcher and acquirer registrations are initiated immediately other than the event completion.
		

		private NotificationEventHandler _rawevent = null;
		private NotificationInfoHandler _appevent = null;


		// The following events support binding and unbinding DORLERIA notification dispatcher raw notification events.
		//
		public static event NotificationEventHandler RawEvent
		{
			// Handler changes go through the event queue, so they take effect in order with raises
			// already queued ahead of them.
			add    { Instance.QueueEvent(new RegisterHandlerEvent(value, false)); }
			remove { Instance.QueueEvent(new RegisterHandlerEvent(value, true)); }
		}

		// The following event can be bound to or unbound from this instance on a per-event basis.
		//
		public static event NotificationInfoHandler AppEvent
		{
			// AppEvent changes apply at once under the lock instead of being queued, unlike
			// RawEvent.
			add {    Instance.RegisterAppEventHandler (value, false); }
			remove { Instance.RegisterAppEventHandler (value, true);  }
		}
		private void RegisterAppEventHandler (NotificationInfoHandler value, bool unregister)
		{
			lock (_syncroot)
			{
				if (!unregister) _appevent +=value;
				else             _appevent -=value;
			}
		}


		// The following member synchronizes local data access.
		//
		private object _syncroot = new object();


		// Private class to support handler registration and removal messages.
		//
		private class RegisterHandlerEvent: StatefulObject.EventBase
		{
			public NotificationEventHandler Handler   { get; }
			public bool                     Unregister{ get; }

			public RegisterHandlerEvent (NotificationEventHandler value, bool unregister)
			{
				Handler    = value;
				Unregister = unregister;
			}
		}


		// Private class to support acquirer registration messages.
		//
		private class RegisterAcquirerEvent: StatefulObject.WaitableEventTaskBase<int>
		{
			public INotificationAcquirer Acquirer  { get; }
			public bool                  Unregister{ get; }
			public string                Filter    { get; }

			public RegisterAcquirerEvent (INotificationAcquirer acquirer, bool unregister, string filter)
			{
				Acquirer   = acquirer;
				Unregister = unregister;
				Filter     = filter;
			}
		}

		// Private class to support acquirer unregistration messages.
		//
		private class UnRegisterAcquirerEvent: StatefulObject.WaitableEventTaskBase<int>
		{
			public INotificationAcquirer Acquirer { get; }

			public UnRegisterAcquirerEvent (INotificationAcquirer acquirer)
			{
				Acquirer = acquirer;
			}
		}

		// Private class to support notification raise requests
		//
		private class RaiseEvent: StatefulObject.WaitableEventTaskBase<NotificationEventArgs, int>
		{
			public RaiseEvent (NotificationEventArgs parameters): base(parameters)
			{
			}
		}

		// Private class to support acquired info dispatch.
		//
		private class AcquiredEvent: StatefulObject.EventBase
		{
			public INotificationInfo Info    { get; }
			public RaiseEvent        Trigger { get; }

			public AcquiredEvent (
				RaiseEvent e, INotificationInfo info)
			{
				Info    = info;
				Trigger = e;
			}
		}

		// Private class to support 'Clear' event queuing.
		//
		private class ClearEvent: StatefulObject.WaitableEventTaskBase<int>
		{
		}

		// Singleton instance created during static class construction.
		//
		static NotificationDispatcher Instance { get; } = new NotificationDispatcher();

		// Map for acquirer server instances registered with the dispatcher.
		//
		private readonly Dictionary<INotificationAcquirer, AcquirerEntry> _acquirers;
		/// <summary>
		/// Keyed by the acquirer index that appears in the regex group name, so a successful group
		/// 'Q5' maps back to entry 5.
		/// </summary>
		private readonly Dictionary<int, AcquirerEntry> _rxindex;
		//
		// "_rxindex" is a table to store acquirer map lookups. Since
		// regex match groups don't return user values, the group name is
		// composed of 'Q' plus the acquirer index.

		// Regular expression map constructed using acquirer filters.
		//
		private Regex _acquirermap = null;
		//
		// "_acquirermap" is a regular expression that combines all the acquirer
		// filters into one regular expression. Each filter 'F' becomes a named
		// group of the form '(?<Qn>F)', where 'n' is the index of the acquirer
		// and the '*' and '?' wildcards are translated. Each group is placed in
		// an optional lookahead anchored as '(?:(?=(?<Qn>F)$))?' and the
		// lookaheads follow a leading '^', so every filter is tried. The successful
		// 'Q' groups of a match are used to look up the acquirers in '_rxindex'.


		// Internal counter used for acquirer indexing.
		//
		private int _lastacquirer;




		
		// Private constructor.
		//
		private NotificationDispatcher()
		{
			_rxindex   = new Dictionary<int, AcquirerEntry>();
			_acquirers = new Dictionary<INotificationAcquirer, AcquirerEntry>();
			AddHandler<RegisterHandlerEvent>(ProcessRegisterHandler);
			AddHandler<RegisterAcquirerEvent>(ProcessRegisterAcquirer);
			AddHandler<UnRegisterAcquirerEvent>(ProcessUnRegisterAcquirer);
			AddHandler<RaiseEvent>(ProcessRaise);
			AddHandler<AcquiredEvent>(ProcessAcquired);
			AddHandler<ClearEvent>(ProcessClear);
			// The constructor builds the map once with no acquirers, so '_acquirermap' is never
			// null when GetMatchingEntries runs. BuildAcquirerMap throws unless the lock is held.
			lock (_syncroot) { BuildAcquirerMap(); }
		}

		// Suppress trace messages related to event enqueue and dequeue operations.
		//
		protected override bool ShowEvents => false;

		// Public property to get verbose tracing state derived from the class bpts variable.
		// 
		protected bool Verbose => Common.ClassTrace.IsTraceEnabled(GetType());

		// Trace output filter.
		//
		private static void Trace (bool condition, LogSeverity severity, string message)
		{
			if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}", nameof(NotificationDispatcher), message).Submit();
		}




		// Accept a notification for handling and dispatching. Raising a notification may occur before, during, or after
		// changes resulting from the notification are complete. Notifications are raised and dispatched in the order the
		// 'Raise' calls execute. The 'Raise' call itself may execute asynchronously.
		//
		public static Task Raise (string kind, object instance = null, object content = null)
		{
			// Kind is checked here so the caller gets the exception at once rather than through
			// the queued task.
			kind = kind ?? throw new ArgumentNullException(nameof(kind));
			NotificationEventArgs args = new NotificationEventArgs(kind, instance, content);
			return Instance.QueueEvent(new RaiseEvent(args)).Task;
		}

		// Register a notification acquirer with a notification filter. Acquisition session updates may occur from any
		// thread or after a session returns.
		//
		public static Task RegisterAcquirer (INotificationAcquirer acquirer, string filter, bool unregister)
		{
			return Instance.QueueEvent(new RegisterAcquirerEvent(acquirer, unregister, filter)).Task;
		}

		// Public static test method mimics notification acquisition process for testing.
		//
		public static async Task<INotificationInfo[]> Translate(string kind, object instance = null, object content = null)
		{
			// Runs the acquirers directly rather than through the queue, so the result is not
			// ordered with queued raises and no AppEvent is fired.
			NotificationEventArgs args = new NotificationEventArgs(kind ?? throw new ArgumentNullException(nameof(kind)), instance, content);
			return 
				(
					await Task.WhenAll(
						Instance.GetMatchingEntries(kind).Select(
							e => e.Acquirer.GetInfo(args)
						)
					)
				).SelectMany(e => e).ToArray();
		}

		// Unregister a notification acquirer.
		//
		public static Task UnRegisterAcquirer (INotificationAcquirer acquirer)
		{
			return Instance.QueueEvent(new UnRegisterAcquirerEvent(acquirer)).Task;
		}

		// Queue a request to clear the dispatcher.
		//
		public static Task Clear()
		{
			return Instance.QueueEvent(new ClearEvent()).Task;
		}


		// Process acquirer registration and rebuild the acquirer map.
		//
		private void ProcessRegisterAcquirer(RegisterAcquirerEvent e)
		{
			lock (_syncroot)
			{
				if (e.Unregister)
				{
					if (_acquirers.TryGetValue(e.Acquirer, out AcquirerEntry existing))
					{
						_rxindex.Remove(existing.Index);
						_acquirers.Remove(e.Acquirer);
						BuildAcquirerMap();
					}
					return;
				}
				if (!_acquirers.TryGetValue(e.Acquirer, out AcquirerEntry entry))
				{
					// Indexes only grow and are never reused, so a group name from an earlier map
					// cannot point at a newer acquirer.
					entry = new AcquirerEntry(++_lastacquirer, e.Acquirer);
					_acquirers.Add(e.Acquirer, entry);
					_rxindex.Add(entry.Index, entry);
				}
				// Registering the same acquirer again with the same filter does not rebuild the
				// map. Passing a new filter replaces the old one; the acquirer never holds two
				// filters.
				if (entry.Filter != e.Filter)
				{
					entry.Filter = e.Filter;
					BuildAcquirerMap();
				}
			}
		}

		// Process acquirer unregistration and rebuild the acquirer map.
		//
		private void ProcessUnRegisterAcquirer(UnRegisterAcquirerEvent e)
		{
			lock (_syncroot)
			{
				if (_acquirers.TryGetValue(e.Acquirer, out AcquirerEntry entry))
				{
					// Both maps are removed together so that '_rxindex' lookups in
					// GetMatchingEntries find only live acquirers.
					_rxindex.Remove(entry.Index);
					_acquirers.Remove(e.Acquirer);
					BuildAcquirerMap();
				}
			}
		}

		// Process notification handler registrations.
		//
		private void ProcessRegisterHandler(RegisterHandlerEvent e)
		{
			lock (_syncroot)
			{
				if (!e.Unregister) _rawevent += e.Handler;
				else               _rawevent -= e.Handler;
			}
		}


		// Process client notification raising.
		//
		private void ProcessRaise(RaiseEvent e)
		{
			bool noforward = false;
			Exception exception = null;
			List<AcquirerEntry> acquirers;
			string kind = e.Parameters.Kind;

			try
			{
				// Allow general handler to process event.
				//
				InvokeGeneralHandler(e);

				// Create a list of AcquirerEntry objects matching the search term.
				//
				if ((acquirers = GetMatchingEntries(kind)).Count > 0)
				{
					// Create an acquirer task for each map match and wait for all the acquirers to respond.
					//
					Trace(true, "M5094-07: kind " + kind.Quote() + " found " + acquirers.Count + " acquirers ...");
					// The raise completes only when every acquirer task has finished.
					// AcquisitionWork catches its own exceptions, so one failing acquirer does not
					// fault the whole set.
					Task.WhenAll(acquirers.Select(a => AcquisitionWork(a, e))).ContinueWith(t =>
						{
							// Complete the original event by writing a notification for each acquired notification.
							//
							Trace(true, "M5094-07: acquisition tasks completed.");
							e.Complete(t.Exception);
						}
					);
					// Completion now belongs to the continuation. This flag stops the completion
					// at the end of the method from running a second time.
					noforward = true;
				}
				else
				{
					// Empty acquirer collection.
					//
					if (ShouldUseDefaultInfo (kind))
					{
						// Dispatch general information. Capture status will depend on whether there is a registered acquirer.
						//
						QueueEvent(new AcquiredEvent(e, new BasicNotificationInfo(e.Parameters)));
					}
					else
					{
						Warning(true, "M5094-13: notification acquirer for " + kind.Quote() + " unavailable.");
					}
				}
			}
			catch (Exception x)
			{
				Warning(true, "W5115-03: notification dispatch acquisition error:", x);
				exception = x; 
			}
			// Runs on every path that did not hand completion to the acquirer tasks, including the
			// catch path, so no raise is left pending.
			if (!noforward) e.Complete(exception); // Complete raise event if processing ends early.
		}

		// Get matching entries immediately in a lock.
		//
		private List<AcquirerEntry> GetMatchingEntries(string kind)
		{
			Match match;
			List<AcquirerEntry> result = new List<AcquirerEntry>();
			
			lock (_syncroot)
			{
				// Each filter is anchored with '^' and '$', so a filter must match the whole kind. A kind
				// can match several groups, and each successful one adds its acquirer.
				if ((match = _acquirermap.Match(kind)).Success)
				{
					foreach (Group g in match.Groups)
					{
						// Regex.Groups also returns numbered groups, such as the whole-match
						// group 0. Only the named 'Q' groups carry acquirer indexes.
						if (g.Success && (g.Name?.StartsWith("Q") ?? false))
						{
							int index = int.Parse(g.Name.Substring(1));
							if (_rxindex.TryGetValue(index, out AcquirerEntry entry)) result.Add(entry);
						}
					}
				}
			}
			return result;
		}


		// Process the acquired notification event by firing the AppEvent event.
		//
		private void ProcessAcquired(AcquiredEvent e)
		{
			Exception exception = null;
			NotificationInfoHandler eventhandler = null;

			try
			{
				lock (_syncroot)
				{
					// Copies the delegate under the lock and invokes it outside, so a handler that
					// changes AppEvent cannot deadlock or alter the list being invoked.
					eventhandler = _appevent;
				}
				if (eventhandler != null)
				{
					eventhandler(this, e.Info);
				}
			}
			catch (Exception x)
			{ 
				// A handler exception is logged and dropped, so one bad handler does not stop the
				// queue from processing later events.
				exception = x; 
			}
			finally
			{ 
				Trace
				(Verbose, exception == null ? LogSeverity.debug : LogSeverity.warning, 
					"R5094-09: notification " + e.Info.Kind.Quote() + " info dispatch " + (exception == null ? (eventhandler == null ? "NO handler" : "forwarded") : "failed") + ":", exception
				);
			}
		}

		private void ProcessClear(ClearEvent e)
		{
		}




		// Process a notification using the general handler.
		//
		private void InvokeGeneralHandler (RaiseEvent e)
		{
			NotificationEventArgs args = e.Parameters;

			NotificationEventHandler eventhandler;
			lock (_syncroot)
			{
				eventhandler = _rawevent;
			}
			if (eventhandler != null)
			{
				Trace(Verbose, LogSeverity.debug, "M5093-01: RAISE (" + args.Kind + ", " + args.Instance?.ToString() + ") ...");
				eventhandler?.Invoke(null, args);
			}
			else
			{
				Trace(Verbose, LogSeverity.debug, "W5093-02: RAISE (" + args.Kind + ", " + args.Instance?.ToString() + ") NO LISTENER.");
			}
		}


		// Get event information from the acquirer and queue the notification events.
		//
		private async Task<bool> AcquisitionWork(AcquirerEntry a, RaiseEvent e)
		{
			try
			{
				// A null or empty result means the acquirer has nothing for this notification, and
				// nothing is queued for it.
				INotificationInfo[]? infos = await a.Acquirer.GetInfo(e.Parameters);
				if (infos?.Length > 0)
				{
					foreach (INotificationInfo info in infos)
					{
						// Each info becomes its own queued event, so AppEvent handlers run on the
						// dispatcher queue and not on the acquirer's thread.
						QueueEvent(new AcquiredEvent(e, info));
					}
					return true;
				}
				return false;
			}
			catch (Exception x)
			{
				Warning
				(
					true, "W5094-08: DORLERIA notification " + e.Parameters.Kind.Quote() + " acquisition [" + a.Acquirer.GetType().Name + "] failed:", x
				);
				return false;
			}
		}


		// Regular expression map functionality.

		
		// Construct a regular expression utilizing all acquirer filters.
		//
		private void BuildAcquirerMap()
		{
			// Callers must already hold '_syncroot' because the map is rebuilt from both
			// dictionaries, which change under that same lock.
			if (!Monitor.IsEntered(_syncroot)) throw new InvalidOperationException("E5116-03: lock required.");
			// Entries with a null filter produce null and are dropped by OfType. With no acquirers
			// the map is '^', which has no 'Q' groups.
			_acquirermap = new Regex("^" + string.Concat(_acquirers.Values.Select(MakeRegex).OfType<string>().Select(s => "(?:(?=" + s + "$))?")));
			Trace(Verbose, "M5094-06: BuildAcquirerMap with " + _acquirers.Count + " entries:", _acquirermap.ToString());
		}

		// Construct an item-specific regular expression segment from the collection filter match spec.
		//
		private string? MakeRegex(AcquirerEntry entry)
		{
			string? match = null;
			string? filter = entry.Filter;

			if (filter != null && IsValidRegex(filter))
			{
				// Only '*' and '?' are translated. Other regex characters in a filter pass through
				// as regex syntax, so 'a.b' also matches 'axb'. For example 'chat:*' becomes
				// 'chat:.*'.
				match = Regex.Replace(filter, @"\*|\?", m => m.Value switch { "*" => ".*", "?" => ".", _ => m.Value });
				// The group name carries the entry index, so a filter with index 3 becomes
				// '(?<Q3>chat:.*)'.
				match = "(?<Q" + entry.Index + ">" + match + ")";
			}

			return match;
		}

		// Validate a regular expression.
		//
		private bool IsValidRegex(string filter)
		{
			return true;
		}


		// Private enclosure to track acquirer information.
		//
		private class AcquirerEntry
		{
			public int                 Index   { get; }
			public string              Filter  { get; set; }
			public INotificationAcquirer Acquirer{ get; }

			public AcquirerEntry(int index, INotificationAcquirer acquirer)
			{
				Index    = index;
				Acquirer = acquirer;
			}
		}


		// Determine whether an DORLERIA notification should include current status
		// info by default. If there are no acquirers, the general info should
		// include capture status.
		//
		private bool ShouldUseDefaultInfo(string kind)
		{
			// The check is ordinal and case-sensitive, so a kind starting "Chat:" does not get the
			// default info.
			return kind.StartsWith ("dorleria:") || kind.StartsWith ("chat:");
		}


		// Private notification info enclosure for dispatcher-generated info.
		//
		private class BasicNotificationInfo: NotificationInfoBase
		{
			public BasicNotificationInfo (NotificationEventArgs args): base (args)
			{}
		}
	}

}
