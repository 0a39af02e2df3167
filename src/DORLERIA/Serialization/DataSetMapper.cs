#nullable disable
using Common;
using Common.Stateful;
using DORLERIA.Diagnostics;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Interfaces;

namespace DORLERIA.Serialization
{
   /// Maps an object to a DataSet and thread-safe persistence mechanism. The dataset is loaded
   /// while the object is initialized, and it is saved on request, by auto-save or at object disposal.
   /// The dataset is only read while the object is active, and it may optionally be auto-saved and/or synchronized.
   public abstract class DataSetMapper<D> : StatefulObject where D : DataSet
   {
      /// <summary>
      /// Seconds between a modification and the queued SaveEvent. A change at t=0 and another at
      /// t=2 s give one save at about t=3 s unless AutoExtendTimeout is true.
      /// </summary>
      protected const double AutoSaveTimeout = 3; // number of seconds

      /// <summary>
      /// Set before DisposeEvent is queued, so a save already running when Dispose is called ends
      /// in Disposing instead of Ready.
      /// </summary>
      protected bool WasDisposed;

      /// The accessor to the file that holds the dataset.
      public abstract IFileAccessor Accessor { get; }

      /// Creates the empty dataset that is filled from the file specified by the accessor's URI.
      protected abstract D CreateDataSet();

      /// <summary>
      /// Null in states without a dataset: Initial, Loading, Failed, Disposing and Final.
      /// </summary>
      public D DS
      {
         get
         {
            var stateWithDataSet = State as IStateWithDataSet ;
            return ((stateWithDataSet != null) ? stateWithDataSet.DataSet : default);
         }
      }

      /// Exposes the timer for use by the task scheduler.
      protected TimerScheduler Scheduler { get; }

      /// Indicates whether the auto-save timeout should be extended on modifications, or whether it only
      /// starts on the first modification.
      protected virtual bool AutoExtendTimeout => false;

      /// Retains user requests until DS is loaded asynchronously.
      private readonly WaitableEventQueue<WaitableEvent> _pending = new WaitableEventQueue<WaitableEvent>();

      /// Queues requests that wait on operations not caused by a SaveEvent.
      private readonly WaitableEventQueue<SaveEvent> _savewaiters = new WaitableEventQueue<SaveEvent>();

      /// <summary>
      /// These waiters always complete without error, from CancelPending.
      /// </summary>
      private readonly WaitableEventQueue<DisposeEvent> _disposers = new WaitableEventQueue<DisposeEvent>();

      #region Construction

      public DataSetMapper()
      {
         Scheduler = new TimerScheduler();

         AddHandler<LoadCompleteEvent>(ProcessLoadComplete);
         AddHandler<DataSetModifiedEvent>(ProcessDataSetModified);
         AddHandler<SaveCompletedEvent>(ProcessSaveComplete);
         AddHandler<FileModifiedEvent>(ProcessFileModified);
         AddHandler<SynchronizeCompleteEvent>(ProcessSynchronizeComplete);
         AddHandler<ValidatedEvent>(ProcessValidated);
         AddHandler<DisposedEvent>(ProcessDisposed);
         AddHandler<DisposeEvent>(ProcessDispose);
         AddHandler<ErrorEvent>(ProcessError);
         AddHandler<SaveEvent>(ProcessSave);
      }

      protected virtual bool ShowSummary => ClassTrace.IsTraceEnabled(typeof(DataSetMapperSummaryTraceFlag));
      protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DataSetMapperEventsTraceFlag));
      protected virtual bool ShowModifications => ClassTrace.IsTraceEnabled(typeof(DataSetMapperModificationsTraceFlag));
      protected virtual bool ShowMergeChanges => true;

      protected void TraceSummary(string tag, string label, D ds)
      {
         if (ShowSummary)
            Trace(true, LogSeverity.network, $"{tag}: dataset {ds.DataSetName.Quote()} {label} {ds.Tables.Count} table(s):",
               ds.Tables.OfType<DataTable>().Select(t => $"- {t.TableName,-30} {t.Rows.Count}").ToSeparatorList("\n")
            );
      }

      #endregion

      /// Waits until all pending and future operations have been completed or canceled. This method
      /// marks the object disposed. If disposing during the initialization, this step may be blocked
      /// until the dataset is loaded.
      protected override void Dispose(bool disposing)
      {
         // Must precede the queued DisposeEvent; ProcessSaveComplete reads it to choose Disposing
         // over Ready.
         WasDisposed = true;

         var accessor = Accessor;
         // Unsubscribed before disposal is queued so no FileModifiedEvent arrives after Disposing.
         // Accessor may be null here.
         if (accessor != null)
            accessor.FileModified -= OnAccessorFileModified;

         // ask for asynchronous disposal
         QueueEvent(new DisposeEvent()).Wait();
      }

      /// Invoked after the accessor has loaded a new dataset and the current dataset has been
      /// set. This method may be used for post-load validation.
      protected virtual void OnDataSetLoaded()
      {
      }

      /// Reads an integer field from a row.
      protected int ReadFieldInt32(DataRow row, string key, bool optional = false, int defaultvalue = 0)
      {
         // DBNull counts as missing. A non-int value such as a long throws even when optional is
         // true.
         var value = row[key];
         if (value is int intvalue)
            return intvalue;
         else
         {
            // if the query returned null or DbNull, we treat it as "value not available"
            if (value is DBNull)
               value = null;

            if (value != null)
               throw new ArgumentException($"E4842-08: field {key.Quote()} has type [{value.GetType().Name}], int expected.");
            else if (!optional)
               throw new ArgumentException($"E4842-09: field {key.Quote()} required.");
            else
               return defaultvalue;
         }
      }

      protected bool WriteField<T>(DataRow row, string colname, T value)
      {
         object colval;
         bool result = false;

         colval = row[colname];

         // A DBNull column is always written. The return value is true only when the row was
         // changed.
         if ((colval is DBNull) || !AreFieldValuesEqual(colval, value))
         {
            row[colname] = value;
            Trace(ShowModifications, LogSeverity.highlight, "M4934-07: write (" + colname + ") := " + row[colname]);
            result = true;
         }

         return result; // we modified the field
      }

      /// <summary>
      /// Arrays are compared with ByteArrayComparer because Equals on arrays compares references.
      /// If colval is a byte array, argument is cast to byte[].
      /// </summary>
      protected bool AreFieldValuesEqual(object colval, object argument)
      {
         bool result = false;

         //
         //http://stackoverflow.com/questions/43289/comparing-two-byte-arrays-in-net
         //
         if (colval is byte[] bytesval)
            result = 0 == ByteArrayComparer.CompareS(bytesval, (byte[])argument);

         else
            result = colval.Equals(argument);

         return result;
      }

      /// <summary>
      /// Handled only in Ready; in any other state the event is reported as unhandled and no
      /// auto-save is scheduled.
      /// </summary>
      protected void SetDataSetModified() => QueueEvent(new DataSetModifiedEvent());

      #region Initialization

      protected class Loading : StateBase
      {
      }

      protected class Validating : StateBase, IStateWithDataSet
      {
         public D DataSet { get; }

         public Validating(D ds) => DataSet = ds;
      }

      #endregion
      #region Active

      protected class Ready : StateBase, IStateWithDataSet
      {
         public D DataSet { get; }

         public bool WasModified { get; set; }

         public Ready(D ds) => DataSet = ds;
      }

      #endregion
      #region Saving

      /// Keeps a reference to the dataset being saved, at state initialization. Additional changes
      /// to the dataset are not saved.
      protected class Saving : StateBase, IStateWithDataSet
      {
         public D DataSet { get; }
         public bool IsDisposing { get; }

         public Saving(Ready previous, bool disposing)
         {
            DataSet = previous.DataSet;
            IsDisposing = disposing;
         }
      }

      #endregion

      #region Synchronizing

      /// Remembers the dataset state before synchronization.
      protected class Synchronizing : StateBase, IStateWithDataSet
      {
         /// <summary>
         /// The same Ready instance is restored after synchronizing, so WasModified survives and a
         /// later save or dispose still writes local changes.
         /// </summary>
         public Ready Previous { get; }

         public D DataSet => Previous.DataSet;

         public Synchronizing(Ready ready)
         {
            Previous = ready;
         }
      }

      #endregion
      #region Recovery

      protected class Failed : StateBase
      {
         public Exception Error { get; }

         public Failed(Exception error) => Error = error;
      }

      #endregion
      #region Termination

      protected class Disposing : StateBase
      {
      }


      protected override void OnEnterState(StateBase snew) // CONTEXT: task | ASYNC
      {
         base.OnEnterState(snew);

         // LoadWork is not awaited; its result comes back as LoadCompleteEvent or ErrorEvent.
         if (snew is Loading)
         {
            LoadWork();
         }

         // state action for validated state

         else if (State is Validating)
         {
            ValidateWork();
         }

         // state action for ready state

         else if (State is Ready ready)
         {
            // Requests held during Loading or Saving are replayed now that the dataset is usable.
            _pending.Requeue(e => QueueEvent(e));

            // A restored Ready with unsaved changes restarts the auto-save cancelled on exit.
            if (ready.WasModified)
               Scheduler.SetTimeout("auto-save", AutoSaveTimeout, () => QueueEvent(new SaveEvent()));
         }

         // state action for other states

         else if (snew is Saving saving)
         {
            SaveWork(saving.DataSet);
         }

         else if (snew is Synchronizing synchronizing)
         {
            SynchronizeWork(synchronizing.DataSet);
         }

         // state action for error state

         else if (State is Failed failed)
         {
            var error = failed.Error;
            error = error.PruneToSignificant();
            Warning(true, "W4836-07: dataset mapper failed: " + error.Message, error);

            // Held requests complete with the load, validation or save error.
            CancelPending(failed.Error);
         }

         // state action for disposing state

         else if (State is Disposing)
         {
            CancelPending();
            // The DisposedEvent handler moves to Final and releases the base object.
            QueueEvent(new DisposedEvent());
         }

         else if (State is Final)
         {
            // Completes anything queued after Disposing was entered.
            CancelPending();
         }
      }

      protected override void OnExitState(StateBase sold) // CONTEXT: task | ASYNC
      {
         base.OnExitState(sold);

         if (sold is Saving)
         {
            Exception saveerror = null;

            // we need to handle failure before success!
            var failed = State as Failed;
            // SaveWork queues ErrorEvent before SaveCompletedEvent, so a failed save leaves Saving
            // for Failed. Waiters succeed only when the next state is Ready; any state other than
            // Failed gives E4842-13.
            if (failed != null)
               saveerror = failed.Error;

            else if (!(State is Ready))
               saveerror = new ApplicationException("E4842-13: save operation unsuccessful.");

            _savewaiters.Complete(saveerror);
         }

         else if (sold is Ready)
         {
            // Stops a pending auto-save from firing a SaveEvent after Ready is left.
            Scheduler.CancelTimeout("auto-save");
         }
      }

      // CONTEXT: task | ASYNC
      protected virtual void CancelPending(Exception error = null)
      {
         // Without a given error, held requests fail as disposed. Dispose waiters always succeed.
         error = error ?? new ObjectDisposedException("E4836-06: dataset mapper disposed.");
         _pending.Complete(error);
         _disposers.Complete(null);
      }

      #endregion

      #region handling: load completed

      private void ProcessLoadComplete(LoadCompleteEvent e)
      {
         if (State is Loading)
            SetState(new Validating(e.DS));
         else
            ReportUnhandledEvent(e);
      }

      private void ProcessValidated(ValidatedEvent e)
      {
         var validating = State as Validating;
         if (validating != null)
         {
            // Subscribed only once validated, so file changes during load are not handled. Dispose
            // removes the handler.
            Accessor.FileModified += OnAccessorFileModified;
            SetState(new Ready(validating.DataSet));
         }
         else
            ReportUnhandledEvent(e);
      }

      #endregion
      #region handling: dataset modifications

      private void ProcessDataSetModified(DataSetModifiedEvent e)
      {
         var ready = State as Ready;
         if (ready != null)
         {
            // we start the timeout period unless it's already running
            if (!ready.WasModified || AutoExtendTimeout)
            {
               ready.WasModified = true;
               Scheduler.SetTimeout("auto-save", AutoSaveTimeout, () => QueueEvent(new SaveEvent()));
            }
         }
         else
            ReportUnhandledEvent(e);
      }

      #endregion
      #region handling: file modifications

      private void ProcessFileModified(FileModifiedEvent e)
      {
         var ready = State as Ready;
         if (ready != null)
         {
            // Only Ready synchronizes. A change seen while Saving is dropped without report.
            SetState(new Synchronizing(ready));
         }
         else if (!(State is Saving))
            ReportUnhandledEvent(e);
      }

      private void ProcessSynchronizeComplete(SynchronizeCompleteEvent e)
      {
         var synching = State as Synchronizing;
         if (synching != null)
         {
            SetState(synching.Previous);
         }
         else
            ReportUnhandledEvent(e);
      }

      #endregion
      #region handling: save request

      // ask for saving (by user or timeout)
      private void ProcessSave(SaveEvent e)
      {
         bool waiting = false;
         Exception error = null;

         try
         {
            var ready = State as Ready;
            // A save request in Ready with no modifications fails with E4842-11.
            if (ready != null && ready.WasModified)
            {
               // Enqueue returning false means the event was not kept, so it is completed below.
               waiting = _savewaiters.Enqueue(e);
               SetState(new Saving(ready, false));
            }

            else if (State is Saving)
            {
               waiting = _savewaiters.Enqueue(e);
            }
            else
               throw new InvalidOperationException($"E4842-11: can not save in state [{State}].");
         }
         catch (Exception x)
         {
            error = x;
         }

         if (!waiting)
            e.Complete(error);
      }

      private void ProcessSaveComplete(SaveCompletedEvent e)
      {
         var saving = State as Saving;
         if (saving != null)
         {
            // Saving entered from a plain save still ends in Disposing when Dispose was called
            // meanwhile.
            if (!WasDisposed)
               SetState(new Ready(saving.DataSet));
            else
               SetState(new Disposing());
         }
         else
            ReportUnhandledEvent(e);
      }

      #endregion
      #region handling: dispose request

      /// Asks for the object to be disposed. This request is complete when all data has been saved.
      /// The Disposed event is generated afterwards, and this is where Dispose() is called on the object.
      private void ProcessDispose(DisposeEvent e)
      {
         bool waiting = false;

         if (State is Disposing)
         {
            // Disposing and Saving complete these waiters later through CancelPending.
            waiting = _disposers.Enqueue(e);
         }
         else if (State is Saving)
         {
            waiting = _disposers.Enqueue(e);
         }
         else if (State is Synchronizing)
         {
            // Replayed when Ready is restored, so unsaved changes are written first.
            waiting = _pending.Enqueue(e);
         }

         else
         {
            var ready = State as Ready;
            // Unsaved changes are written before disposal.
            if (ready != null && ready.WasModified)
            {
               waiting = _disposers.Enqueue(e);
               SetState(new Saving(ready, true));
            }

            else if (!(State is Final))
            {
               waiting = _disposers.Enqueue(e);
               SetState(new Disposing());
            }
         }

         if (!waiting)
         {
            e.Complete(null);
         }
      }

      /// Marks the state to indicate the object has been disposed off. This state means all
      /// data has been saved and resources have been released.
      private void ProcessDisposed(DisposedEvent e)
      {
         if (State is Disposing)
         {
            SetState(new Final());
            // Releases the base object only after Final is set.
            base.Dispose(true);
         }
         else
            ReportUnhandledEvent(e);
      }

      #endregion

      /// Processes a user event. In the initialized state the event is handled immediately, otherwise
      /// it is queued until the mapper is initialized or fails.
      protected void ProcessUserRequest<E>(E e, Func<E, bool> handler)
         where E : WaitableEvent
      {
         bool waiting = false;
         Exception error = null;

         try
         {
            // The first user request starts the load.
            if (State is Initial)
            {
               // go to loading state and wait until load completes or fails...
               SetState(new Loading());
            }

            // queue the request for later processing.. 

            if (State is Loading || State is Saving)
            {
               waiting = _pending.Enqueue(e);
            }

            // immediately hand the request over to the handler
            else if (State is Ready)
            {
               // A handler returning true is done and the event completes here. Returning false
               // leaves completion to the handler. Requests arriving in Validating, Synchronizing
               // or Failed fail with E4836-03.
               waiting = InvokeHandler(e, handler);
            }
            else
               throw new InvalidOperationException($"E4836-03: cannot [{e}] in state [{State}].");
         }
         catch (Exception x)
         {
            error = x;
         }

         // send event to the 'done' queue if not yet enqueued to 'waiting' queue.
         if (!waiting)
         {
            e.Complete(error);
         }
      }

      private void ProcessError(ErrorEvent e)
      {
         // The first error wins; later errors are reported as unhandled.
         if (!(State is Failed || State is Final))
         {
            SetState(new Failed(e.Error));
         }
         else
            ReportUnhandledEvent(e);
      }

      private bool InvokeHandler<E>(E e, Func<E, bool> handler)
         where E : WaitableEvent
      {
         bool result = false;

         try
         {
            result = !handler(e);
         }
         catch (Exception x)
         {
            Warning(true, "E4836-05: handler for [" + e + "] failed: " + x.Message, x);
            // Rethrown so ProcessUserRequest completes the event with this error.
            throw x.PreserveStackTrace();
         }

         return result;
      }

      #region Events

      protected class LoadCompleteEvent : EventBase
      {
         public D DS { get; }

         public LoadCompleteEvent(D ds) => DS = ds;
      }

      protected class ValidatedEvent : EventBase
      {
      }

      protected class DataSetModifiedEvent : EventBase
      {
      }

      protected class FileModifiedEvent : EventBase
      {
      }

      protected class ErrorEvent : EventBase
      {
         public Exception Error { get; }

         public ErrorEvent(Exception error) => Error = error;
      }

      protected class SaveEvent : WaitableEventTaskBase<int>
      {
      }

      protected class SaveCompletedEvent : EventBase
      {
      }

      protected class SynchronizeCompleteEvent : EventBase
      {
      }

      protected class DisposeEvent : WaitableEventTaskBase<int>
      {
      }

      protected class DisposedEvent : EventBase
      {
      }

      #endregion

      #region Accessor Helpers

      private async Task<D> LoadDataSetFromAccessor()
      {
         var result = CreateDataSet();

         await Accessor.Open(true);
         try
         {
            // Empty content yields the empty dataset from CreateDataSet.
            if (0 < Accessor.Content.Length)
            {
               var stream = Accessor.Content;
               stream.Position = 0;
               result.ReadXml(stream);
               // Loaded rows become Unchanged, so GetChanges after a merge shows only what
               // differs.
               result.AcceptChanges();

               TraceSummary("M4935-19", "loaded", result);
            }
         }
         finally
         {
            await Accessor.Close();
         }

         return result;
      }

      #endregion
      #region Asynchronous Work

      async Task LoadWork()
      {
         try
         {
            var ds = await LoadDataSetFromAccessor();
            QueueEvent(new LoadCompleteEvent(ds));
         }
         catch (Exception x)
         {
            QueueEvent(new ErrorEvent(x));
         }
         finally
         {
            await Accessor.Close();
         }
      }

      void ValidateWork()
      {
         try
         {
            OnDataSetLoaded();
            QueueEvent(new ValidatedEvent());
         }
         catch (Exception x)
         {
            QueueEvent(new ErrorEvent(x));
         }
      }

      async Task SaveWork(D dataset)
      {
         // Serializing into memory first means a WriteXml failure happens before the file is
         // truncated.
         var buffer = new MemoryStream(); // because of async/await in finally clause :-)

         try
         {
            await Accessor.Open(true);
            dataset.WriteXml(buffer);
            buffer.Position = 0;

            // Truncation keeps the tail of a longer old file from surviving after shorter content.
            Accessor.Content.SetLength(0);
            await buffer.CopyToAsync(Accessor.Content);

            TraceSummary("M4935-19", "saved", dataset);
         }
         catch (Exception x)
         {
            x = x.PruneToSignificant();
            Warning(true, "E4842-12: dataset saving error: " + x.Message, x);
            QueueEvent(new ErrorEvent(x));
         }
         finally
         {
            await Accessor.Close();
            buffer.Dispose();
         }

         // Queued even after an error. The state is then Failed, and this event is reported as
         // unhandled.
         QueueEvent(new SaveCompletedEvent());
      }

      async Task SynchronizeWork(D currentdataset)
      {
         D loadeddataset;
         Exception loaderror = null;

         try
         {
            loadeddataset = await LoadDataSetFromAccessor();

            // Merge applies the file's rows to the live dataset shared with Ready.
            currentdataset.Merge(loadeddataset);

            // GetChanges returns null when nothing changed. The resulting exception is caught
            // below and only logged.
            var modification = currentdataset.GetChanges().Tables["Mount"];
            int count = modification.Rows.Count;

            Trace(true, LogSeverity.highlight, "M5118-03: synchronize found " + count + " modification(s) ...");            
            if (ShowSummary)
               TraceTableDiff(modification);

            // Merged values become the new baseline. WasModified is kept on the Ready state, so a
            // pending save still happens.
            currentdataset.AcceptChanges();
         }
         catch (Exception x)
         {
            // Synchronization errors do not fail the mapper; the state still returns to Ready.
            loaderror = x.PruneToSignificant();
            Warning(true, "W5118-02: synchronization error: " + loaderror.Message, loaderror);
         }

         QueueEvent(new SynchronizeCompleteEvent());
      }

      void TraceTableDiff(DataTable modified)
      {
         foreach (DataRow row in modified.Rows)
         {
            string diff = null;
            foreach (DataColumn col in row.Table.Columns)
            {
               // Added rows have no Original version and deleted rows have no Current version;
               // null stands in for the missing one.
               var original = row.HasVersion(DataRowVersion.Original) ? row[col, DataRowVersion.Original] : null;
               var current = row.HasVersion(DataRowVersion.Current) ? row[col, DataRowVersion.Current] : null;

               if (!Equals(original, current))
               {
                  diff += $"{col.ColumnName}: {original} → {current}\n";
               }
            }

            // Only rows with at least one differing column are traced.
            if (diff != null)
               Trace(ShowMergeChanges, "M5118-04: mount entry " + row["CollectionURI"] + " modified:", diff);
         }
      }

      #endregion

      #region IFileAccessor.FileModified

      private void OnAccessorFileModified(object sender, EventArgs e)
      {
         // Goes through the event queue so the change is handled by the state machine, not on the
         // accessor's thread.
         QueueEvent(new FileModifiedEvent());
      }

      #endregion

      protected interface IStateWithDataSet
      {
         D DataSet { get; }
      }
   }
}
