/*
 * Keeps lock handles in FIFO order in a list, mirrored by a set that rejects duplicates and speeds
 * up membership checks. It has no locking of its own; LockEntry guards it with its _syncroot.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Collections.Locking
{
	internal class LockWaiterQueue : IEnumerable<LockHandle>
	{
		private readonly List<LockHandle> _queue;
		private readonly HashSet<LockHandle> _set;

		public int Count => _queue.Count;

		public LockWaiterQueue()
		{
			_queue = new List<LockHandle>();
			_set = new HashSet<LockHandle>();
		}

		IEnumerator<LockHandle> IEnumerable<LockHandle>.GetEnumerator() => _queue.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => _queue.GetEnumerator();

		public void Add(LockHandle handle)
		{
			// Adding a handle that is already queued is ignored, so it keeps its original
			// position.
			if (_set.Add(handle))

				_queue.Add(handle);
		}

		/// <summary>
		/// Throws when the queue is empty, because First() is used.
		/// </summary>
		public LockHandle PeekHead() => _queue.First();

		public void RemoveHead()
		{
			if (0 < _queue.Count)
			{
				LockHandle head = _queue[0];
				_queue.RemoveAt(0);
				_set.Remove(head);
			}
			else
			{
				throw new System.InvalidOperationException("E4613-07: invalid lock handle.");
			}
		}

		public bool Remove(LockHandle handle)
		{
			bool result = false;

			// Returns false without touching the list when the handle is not queued.
			if (_set.Remove(handle))
			{
				_queue.Remove(handle);
				result = true;
			}

			return result;
		}
	}
}
