/*
 * Buffers routing rules in timestamp order for replication, with every access locked on the list.
 * Write keeps only rules newer than the last accepted timestamp, Read removes rules from the front
 * and moves First to the oldest remaining one, and Commit records the highest acknowledged
 * timestamp; IsInTransmission holds while Last is ahead of that commit.
 */
using BRIVOTEC.Network.Routing;
using Common;
using System;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Sockets
{
	internal class RoutingReplicationQueue
	{
		public int Count => _queue.Count;

		public bool IsInTransmission => Commited < Last;

		public bool IsDataPending => 0 < _queue.Count;

		public DateTime Commited { get; private set; }

		public DateTime First { get; private set; }

		public DateTime Last { get; private set; }

		public int TotalCount => _totalcount;

		public RoutingReplicationQueue()
		{
			_queue = new List<RoutingRule>();
		}

		public override string ToString() => GetType().Name;

		private void Trace(string message) =>
			Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();

		[System.Diagnostics.Conditional("VERBOSE")]
		private void TraceLeave(string method)
		{
			Trace($"@{method.PadRight(16)}: " +
				$"{Count.ToString().PadLeft(5)}: " +
				$"{First:O}, {Last:O}");
		}

		public bool Write(RoutingData routingdata)
		{
			var allappend = false;

			lock (_queue)
			{
				var rules = routingdata.Rules;
				if (null != rules)
				{
					allappend = Write(rules);
				}
			}
			return allappend;
		}

		/// <summary>
		/// Returns true only when the queue was empty on entry, however many rules are kept. Rules
		/// not newer than Last are skipped with a warning: with Last at 10:00, rules stamped 10:00
		/// or 09:59 are dropped.
		/// </summary>
		public bool Write(IEnumerable<RoutingRule> rules)
		{
			bool allappended;

			lock (_queue)
			{
				var rc = _queue.Count == 0;
				allappended = rc;
				foreach (var rule in rules)
				{
					if (Last < rule.Timestamp)
					{
						if (rc)
						{
							First = rule.Timestamp;
							rc = false;
						}

						_queue.Add(rule);
						++_totalcount;
						Last = rule.Timestamp;
					}
					else
					{
						Log.CreateWarning().WithHeader("W4031-01: routing " +
							"replication sequence invalid, ignored.").Submit();
					}
				}
			}
			return allappended;
		}

		/// <summary>
		/// Takes up to maxcount rules from the front; a maxcount of zero or less returns nothing
		/// but still refreshes First.
		/// </summary>
		public IEnumerable<RoutingRule> Read(int maxcount = int.MaxValue)
		{
			var output = new List<RoutingRule>();

			lock (_queue)
			{
				while (0 < maxcount-- && 0 < _queue.Count)
				{
					output.Add(_queue[0]);
					_queue.RemoveAt(0);
				}

				UpdateTimes();
			}

			return output;
		}

		public void Commit(DateTime commited)
		{
			lock (_queue)
			{
				// Commit never moves backward.
				Commited = Commited < commited ?
					commited : Commited;
			}
		}

		public void Reset()
		{
			lock (_queue)
			{
				_queue.Clear();
				// TotalCount is not reset.
				First = Last = Commited = default;
			}
		}

		/* Precondition: locked */
		private void UpdateTimes()
		{
			if (0 < _queue.Count)
			{
				First = _queue[0].Timestamp;
			}
			else
			{
				// An empty queue collapses First onto Last.
				First = Last;
			}
		}

		private readonly List<RoutingRule> _queue;
		private int _totalcount;
	}
}
