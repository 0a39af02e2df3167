/*
 * Keeps one process-wide record for each combination of protocol, endpoint and actor, noting
 * whether communication with it is currently failing. Report finds or creates the record under a
 * lock on the dictionary, then updates it under a lock on the record. It returns true only when
 * the failed flag flips, which lets callers such as the WebSocket client log once per streak of
 * failures. Errors passed in while failing accumulate until the next success clears them, and
 * GetStatus and Status turn records into CommunicationMonitorStatus snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Common;
using Common.Stateful;

namespace Communication.Monitoring
{
	public class CommunicationMonitor:StatefulObject
	{
		public static CommunicationMonitor Instance { get; } = new CommunicationMonitor();

		public static IEnumerable<CommunicationMonitorStatus> Status { get => Instance.GetAllStatus(); }

		public static CommunicationMonitorEventHandler EventReported;

		private readonly Dictionary<string, Entry> _entries;

		/// <summary>
		/// A new entry starts as not failed whatever its first event's code is, so a first failure
		/// report counts as a change.
		/// </summary>
		private class Entry
		{
			public bool IsFailed { get; private set; }
			private CommunicationMonitorEventArgs FirstEvent { get; }
			private CommunicationMonitorEventCode LastCode { get; set; }

			public string Protocol { get => FirstEvent.Protocol; }
			public string Location { get => FirstEvent.Remote; }
			public string Actor { get => FirstEvent.Actor; }
			public List<Exception> Errors { get; }

			public Entry(CommunicationMonitorEventArgs e)
			{
				FirstEvent = e;
				LastCode = e.Code;
				Errors = new List<Exception>();
			}

			/// <summary>
			/// On a new entry, the reports Success, Fail, Fail, Success return false, true, false,
			/// true; errors passed with the two failures are kept until the final success clears
			/// them.
			/// </summary>
			public bool Report(CommunicationMonitorEventCode code, Exception error)
			{
				bool fail = (CommunicationMonitorEventCode.Success != code);
				bool change = (IsFailed != fail);

				if (change)
				{
					IsFailed = fail;
					LastCode = code;
				}

				if (!IsFailed)
				{
					Errors.Clear();
					return change;
				}

				if (error != null)
					Errors.Add(error);

				return change;
			}
		}

		private CommunicationMonitor()
		{
			_entries = new Dictionary<string, Entry>();
		}

		private static bool ShowVerbose { get => false; }

		// commands

		public static CommunicationMonitorStatus GetStatus(string protocol, string endpoint, string actor)
		{
			var _event = new CommunicationMonitorEventArgs(CommunicationMonitorEventCode.Success, protocol, endpoint, actor);
			// Creates an entry if none exists, so querying an endpoint that was never reported
			// registers it as not failed.
			var entry = Instance.GetEntry(_event);

			return ConvertStatus(entry);
		}

		public static bool Report(CommunicationMonitorEventCode eventcode, string protocol, string endpoint, string actor = null, Exception error = null)
		{
			var _event = new CommunicationMonitorEventArgs(eventcode, protocol, endpoint, actor);
			var entry = Instance.GetEntry(_event);
			bool changed;
			lock (entry)
				changed = entry.Report(_event.Code, error);

			if (ShowVerbose)
				Log.Create(CommunicationMonitorEventCode.Success == eventcode ? LogSeverity.debug : LogSeverity.warning).WithHeader("R5169-15: communication report ({0}, {1}, {2}) {3}", protocol, endpoint, actor, eventcode).Submit();

			return changed;
		}

		/// <summary>
		/// Keys the report by the text of the remote endpoint, or "(unspecified)" when it is null,
		/// with fixed protocol and actor strings.
		/// </summary>
		public static void Report(CommunicationMonitorEventCode code, System.Net.EndPoint local, System.Net.EndPoint remote, params object[] parameters)
		{
			Report(code, "R5154-02", remote?.ToString() ?? "(unspecified)", "R5154-02");
		}

		// data

		private Entry GetEntry(CommunicationMonitorEventArgs args)
		{
			string key = StringExtensions.ToSeparatorList(new[] { args.Protocol, args.Remote, args.Actor }.OfType<string>(), "|");

			Entry entry;

			lock (_entries)
			{
				if (!_entries.TryGetValue(key, out entry))
				{
					entry = new Entry(args);
					_entries.Add(key, entry);
				}
			}

			return entry;
		}

		/// <summary>
		/// The list is built under the lock, so callers enumerate a copy rather than the live
		/// dictionary.
		/// </summary>
		private IEnumerable<CommunicationMonitorStatus> GetAllStatus()
		{
			lock (_entries)
				return _entries.Values.Select(ConvertStatus).ToList();
		}

		/// <summary>
		/// Locks the entry so the flag and the error list are read consistently with a concurrent
		/// Report.
		/// </summary>
		private static CommunicationMonitorStatus ConvertStatus(Entry entry)
		{
			lock (entry)
				return new CommunicationMonitorStatus
				{
					Protocol = entry.Protocol,
					Location = entry.Location,
					IsFailed = entry.IsFailed,
					Error = entry.Errors.CombineToOne(),
					Actor = entry.Actor,
				};
		}
	}

	/// <summary>
	/// Carries one report; the endpoint string is stored as Remote.
	/// </summary>
	public class CommunicationMonitorEventArgs
	{
		public string Actor { get; }
		public CommunicationMonitorEventCode Code { get; }
		public string Protocol { get; }
		public string Local { get; }
		public string Remote { get; }
		public object[] Parameters { get; }

		public CommunicationMonitorEventArgs(CommunicationMonitorEventCode code, string protocol, string endpoint, string actor, params object[] parameters)
		{
			Code = code;
			Parameters = parameters;
			Protocol = protocol;
			Remote = endpoint;
			Actor = actor;
		}
	}

	public class CommunicationMonitorStatus
	{
		public string Protocol;
		public string Location;
		public string Actor;
		public bool IsFailed;
		public DateTime CreationTime;
		public DateTime LastModified;
		public Exception Error;
	}
}
