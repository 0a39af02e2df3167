/*
 * Completes the namespace stack and exposes it through the public namespace interfaces. Write runs
 * a change set through a write context: elements are added, then insert events and notifications
 * fire, then content transfer runs. Only when the transfer callback fires is the output frozen and
 * completion raised. Read builds a frozen change set from the namespace the options select.
 * BeforeWriteChange runs for each change: it raises attribute events and schedules directed stream
 * content for transfer.
 */
using System;
using Common;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Validation;

namespace DORLERIA.Namespaces.Implementation {

	public abstract class Namespace0Z : Namespace06RepositoryStatus, INamespace, INamespaceIO, INamespaceWithURI, INamespaceWithLabel, INamespaceWithRepository, IRootNamespace, INamespaceEvents {

		public bool NoCopyToRepository { get; set; }
		public string Label { get; private set; }
		/// <summary>
		/// Combines the runtime type name with LocalIndex, so two instances of one type differ only
		/// by index.
		/// </summary>
		public virtual string URI => $"dorleria:namespace:implementation:{GetType().Name}:{LocalIndex}";

		/// <summary>
		/// With null options the transfer is synchronous and no callbacks run;
		/// OnBeforeWriteChangeSet may replace the change set before anything else.
		/// </summary>
		public ChangeSet Write(ChangeSet cset, WriteOptions? options = null) {
			ChangeSet output;
			cset = OnBeforeWriteChangeSet(cset);
			bool asynctransfer = options?.AsyncTransfer ?? false;
			using (var wc = new WriteContextRoot(this, cset, options)) {
				AddElements(wc);
				options?.OnElementsAdded?.Invoke();
				output = wc.OutputChangeSet;
				TriggerInserted(output);
				TriggerNotifications(wc);
				Transfer(wc, asynctransfer, (s, e) => {
					output.Freeze();
					TriggerCompleted(output);
					options?.OnTransferCompleted?.Invoke();
				});
			}
			return output;
		}

		/// <summary>
		/// Returns null when the options select no descendant namespace. IncludeSelf reads that
		/// namespace's own element; otherwise only its children are read.
		/// </summary>
		public ChangeSet? Read(ReadOptions? sarg = null) {
			sarg = sarg ?? new ReadOptions();
			var result = new ChangeSet {
				Repository = Repository,
				ChangeTime = UniqueTimeSource.GetUniqueTime()
			};
			var qc = new QueryContext(this, sarg);
			var ns = GetDescendantNamespace(qc, 0);
			if (ns == null) return null;
			if (sarg.IncludeSelf) ns.ReadElement(qc, null, null, 0, result);
			else ns.ReadElements(qc, 0, result);
			result.Freeze();
			return result;
		}

		void IRootNamespace.TriggerInserted(ChangeSet output) => TriggerInserted(output);
		void IRootNamespace.TriggerCompleted(ChangeSet output) => TriggerCompleted(output);

		/// <summary>
		/// An added attribute raises a set event, and a delete whose name passes the attribute-name
		/// check raises a delete event. Stream content that is not directed is rejected.
		/// </summary>
		void IRootNamespace.BeforeWriteChange(IWriteContext argument) {
			var wc = (WriteContext)argument;
			Change change = wc.OutputChange;
			if (change.Kind == Template.attribute && change.Disposition == ChangeDisposition.added) {
				TriggerAttributeInsert(wc.Path, change);
			}
			else if (change.Kind == Template.delete && FileNameValidator.IsValidAttributeName(change.Name)) {
				TriggerAttributeDelete(wc.Path, change);
			}
			if (change.Content is IDirectedStreamContent directed) {
				// Directed content without a chosen repository gets this namespace's Repository
				// before its digest is computed and its transfer is scheduled.
				if (directed.SelectedRepository == null && Repository != null) directed.SetSelectedRepository(Repository);
				directed.CalculateDigest();
				wc.ScheduleTransfer(directed);
				return;
			}
			if (change.Content is IStreamContent) {
				throw new InvalidOperationException($"E2320-06: [{this}] unexpected stream content [{change.Content}], expected directed content.");
			}
		}

		/// <summary>
		/// The accessors are empty, so handlers added here are never called.
		/// </summary>
		public event NamespaceEventHandler ManifestChanged { add { } remove { } }

		public void SetID(string id) => Label = id;

		protected override void Transfer(StreamContentTransfer transfer) => throw new NotSupportedException();

		protected virtual ChangeSet OnBeforeWriteChangeSet(ChangeSet cset) => cset;
	}
}
