/*
 * Adds attribute handling on top of the change-set layer. Attribute insert events that arrive
 * before the namespace can take them start Loading and wait in a queue. They are queued again once
 * a state implementing IAcceptAttributes is entered, while in Ready they are applied at once.
 * Attribute set and delete changes are raised both through OnAttributeInsert and through public
 * events. Each event's arguments split the change path into the attribute name and the path of its
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Changes;
using Common;

namespace DORLERIA.Namespaces.Implementation {

	public abstract class Namespace04Attributes : Namespace03ChangeSets {
		private readonly WaitableEventQueue<Namespace00Abstract.AttributeInsertEvent> _pendingevents;

		public event NamespaceEventHandler AttributeSet;
		public event NamespaceEventHandler AttributeDeleted;

		public Namespace04Attributes() {
			_pendingevents = new WaitableEventQueue<Namespace00Abstract.AttributeInsertEvent>();
			AddHandler<Namespace00Abstract.AttributeInsertEvent>(ProcessAttributeInsert);
		}

		/// <summary>
		/// Waiting events go back through QueueEvent, so they reach ProcessAttributeInsert again in
		/// the new state.
		/// </summary>
		protected override void OnStateChanged(Namespace00Abstract.StateBase sold, Namespace00Abstract.StateBase snew) {
			base.OnStateChanged(sold, snew);
			if (snew is Namespace00Abstract.IAcceptAttributes) {
				_pendingevents.Requeue(e => QueueEvent(e));
			}
		}

		/// <summary>
		/// From Initial the event triggers Loading and then falls into the Loading branch, which
		/// parks it. Other states that are not Ready throw; the error is logged and the event
		/// completes with it. A parked event is completed later, when it is replayed.
		/// </summary>
		private void ProcessAttributeInsert(Namespace00Abstract.AttributeInsertEvent e) {
			Exception? error = null;
			bool queued = false;
			try {
				if (State is Namespace00Abstract.Initial) SetState(new Namespace00Abstract.Loading());
				if (State is Namespace00Abstract.Loading) {
					_pendingevents.Enqueue(e);
					queued = true;
				}
				else if (State is Namespace00Abstract.Ready) {
					OnApplyAttributeInsert(e);
				}
				else {
					throw new InvalidOperationException($"E3584-06: namespace [{this}] attribute not applicable in state [{State}].");
				}
			}
			catch (Exception ex) {
				Warning($"W3584-20: namespace [{this}] attribute event was not processed.", ex);
				error = ex;
			}
			if (queued == false) {
				e.Complete(error);
			}
		}

		protected void TriggerAttributeInsert(IEnumerable<string> path, Change c) {
			NamespaceEventArgs args = CreateAttributeEventArgs(NamespaceEventCode.AttributeSet, path, c);
			OnAttributeInsert(args);
			AttributeSet?.Invoke(this, args);
		}
		protected void TriggerAttributeDelete(IEnumerable<string> path, Change c) {
			NamespaceEventArgs args = CreateAttributeEventArgs(NamespaceEventCode.AttributeDelete, path, c);
			OnAttributeInsert(args);
			AttributeDeleted?.Invoke(this, args);
		}

		/// <summary>
		/// For the path a, b, c the name is built from the whole path and the returned path is a,
		/// b; an empty path stays empty.
		/// </summary>
		private NamespaceEventArgs CreateAttributeEventArgs(NamespaceEventCode code, IEnumerable<string> path, Change c) {
			AttributeName name = AttributeName.FromPathName(path);
			path = path.Reverse().Skip(1).Reverse();
			return new NamespaceEventArgs(code, path, c, name);
		}
	}
}
