/*
 * Declares the storage hooks, counters and repository slot that a concrete namespace supplies,
 * along with the overridable hooks that it may replace. It also provides trace switches, each read
 * from a diagnostic flag at the time it is asked, and logging helpers that prefix each message
 * with the instance name. Nested marker types stand for states: Initial and Loading inherit
 * IAcceptAttributes through OpeningState, and Ready implements it directly, while Closing and
 * Final do not. Nested event types carry the data for each event. OutstandingBlockEvent registers
 * itself with its transfer block as soon as it is constructed.
 */
using System;
using System.Collections.Generic;
using DORLERIA.Changes;
using Common;
using DORLERIA.Interfaces;
using DORLERIA.Streams;

namespace DORLERIA.Namespaces.Implementation
{
   public abstract partial class Namespace00Abstract : Namespace
   {
      public const int MaximumTransferParallelism = 1;

      #region Abstract State

      // interfaces to namespace storage

      protected abstract IStreamContent WriteContent(System.IO.Stream stream, IStreamContent original, object destination, ITransferContext tc, IDirectedStreamContent directed);
      /// <summary>
      /// Storage hook that returns the stored bytes of original, read from source, as a stream;
      /// WriteContent above is the reverse, storing a stream and returning the content that
      /// results.
      /// </summary>
      protected abstract System.IO.Stream ReadContent(IStreamContent original, object source);

      /// <summary>
      /// Counts supplied by the concrete namespace; this part of the class only declares them.
      /// </summary>
      public abstract long CompletedCount { get; }
      public abstract long InsertedCount { get; }

      /// <summary>
      /// This member helps the Adapter Instance pass correct information down to the main adapter object for accurate writes
      /// </summary>
      public abstract Object Repository { get; set; }

      #endregion

      #region Common Tracing

      /// <summary>
      /// Each Show switch calls ClassTrace when it is read, so turning a flag on or off takes
      /// effect on the next trace call; being virtual, a subclass can pin a switch either way.
      /// </summary>
      protected virtual bool ShowEvents
      {
         get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.NamespaceEventsTraceFlag)); }
      }

      protected virtual bool ShowState
      {
         get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.NamespaceStateTraceFlag)); }
      }

      protected virtual bool ShowIO
      {
         get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.NamespaceContentIOTraceFlag)); }
      }

      protected virtual bool ShowStreamTransfer
      {
         get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.NamespaceStreamTransferTraceFlag)); }
      }

      protected virtual bool ShowChangeSet
      {
         get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.NamespaceChangeSetTraceFlag)); }
      }

      protected virtual bool ShowContentWriting
      {
         // ATTN: there is NO writer class for this
         // WARN: turning this on can cause deadlock, so it is not a memberclassattr
         get
         {
            // Not tied to any flag, so only an override can turn this on.
            return false;
         }
      }

      protected virtual bool ShowPolicies
      {
         get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.NamespaceRetentionPolicyTraceFlag)); }
      }

      protected virtual bool ShowNotifications
      {
         get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.NamespaceNotificationsTraceFlag)); }
      }

      /// <summary>
      /// This switch and the next two are fixed at false; only an override enables them.
      /// </summary>
      protected virtual bool ShowSynchronization
      {
         get { return false; }
      }

      protected virtual bool ShowAttributes
      {
         get { return false; }
      }

      protected virtual bool ShowStorage
      {
         get { return false; }
      }

      protected virtual bool ShowWarnings
      {
         get { return ClassTrace.IsTraceEnabled(typeof(Diagnostics.NamespaceWarningsTraceFlag)); }
      }

      #region Support

      /// <summary>
      /// Logs at debug severity. The caller builds its message and data before the call, even when
      /// the condition is false and nothing is submitted.
      /// </summary>
      protected void Trace(bool condition, string message, params object[] data)
      {
         if (condition == true)
            Trace(condition, LogSeverity.debug, message, data);
      }

      /// <summary>
      /// Header format "[{0,-30}] {1}" pads the instance's ToString to 30 columns, so a name "Zip"
      /// becomes "[Zip" followed by 27 spaces and "] message"; data is attached separately rather
      /// than formatted into the text.
      /// </summary>
      protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
      {
         if (condition == true)
            Common.Log.Create(severity)
               .WithHeader("[{0,-30}] {1}", this, message)
               .WithData(data)
               .Submit();
      }

      /// <summary>
      /// Unconditional warning; it ignores every Show switch, including ShowWarnings.
      /// </summary>
      protected void Warning(string message, params object[] data)
      {
         Trace(true, LogSeverity.warning, message, data);
      }

      /// <summary>
      /// Warning that is submitted only when condition is true, typically ShowWarnings.
      /// </summary>
      protected void Warning(bool condition, string message, params object[] data)
      {
         if (condition == true)
            Trace(condition, LogSeverity.warning, message, data);
      }

      #endregion

      #endregion

      #region Processing Overridable:  Events, States and responses

      /// <summary>
      /// Each concrete namespace must handle shutdown and close itself; there is no default.
      /// </summary>
      protected abstract void ProcessShutdown(ShutdownEvent e);
      protected abstract void ProcessClose(CloseEvent e);

      // 01: common adapter events ("overrides") to provide capabilities
      protected virtual ChangeSet OnChangeSetInserted(ChangeSet cset)
      {
         // The default passes the change set through untouched; an override may return a
         // replacement set.
         return cset;
      }

      protected virtual void OnChangeSetCompleted(ChangeSet cset)
      {
      }

      protected virtual void OnAttributeInsert(NamespaceEventArgs e)
      {
      }

      protected virtual void OnApplyAttributeInsert(AttributeInsertEvent e)
      {
      }

      protected virtual void OnAttributeDelete(NamespaceEventArgs e)
      {
      }

      protected virtual void OnClose()
      {
      }

      protected virtual bool OnCanUnload(List<string> reasons)
      {
         // The default allows unloading and adds no reasons; an override that refuses is expected
         // to append to reasons and return false.
         return true;
      }

      protected virtual void OnFinal()
      {
      }

      protected Namespace00Abstract()
      {
      }

      #endregion

      #region Stronger States and Events

      /// <summary>
      /// States carry no data; ToString returns the concrete type name, so traces show for example
      /// "Loading".
      /// </summary>
      protected abstract class StateBase
      {
         public override string ToString()
         {
            return this.GetType().Name;
         }
      }

      /// <summary>
      /// Bookkeeping for one block transfer: the block's start event, its outstanding events,
      /// collected errors, and item and byte totals.
      /// </summary>
      protected interface ITransferState
      {
         bool HasErrors { get; }
         BlockStartEvent E { get; }
         IEnumerable<Exception> Errors { get; }
         int Count { get; }
         long Bytes { get; }

         void AddOutstanding(OutstandingBlockEvent what);
         void AddError(Exception error);
         void Release(OutstandingBlockEvent what);
      }

      /// <summary>
      /// Marks the states in which attribute inserts are processed; in the others they wait.
      /// </summary>
      protected interface IAcceptAttributes
      {
      }

      /// <summary>
      /// Sealed, and an OpeningState, so it accepts attribute inserts like Loading does.
      /// </summary>
      protected sealed class Initial : OpeningState
      {
         public Initial()
         {
         }
      }

      // BASE CLASS: Do not move contents
      protected abstract class OpeningState : StateBase, IAcceptAttributes
      {
      }

      protected class Loading : OpeningState
      {
         public Loading()
         {
         }
      }

      /// <summary>
      /// Implements IAcceptAttributes directly rather than through OpeningState, so it is not an
      /// opening state but still processes attribute inserts.
      /// </summary>
      protected class Ready : StateBase, IAcceptAttributes
      {
         public Ready()
         {
         }
      }


      /// <summary>
      /// Neither Closing nor Final implements IAcceptAttributes, so by that marker's contract
      /// attribute inserts wait in these states.
      /// </summary>
      protected sealed class Closing : StateBase
      {
         public Closing()
         {
         }
      }

      protected sealed class Final : StateBase
      {
         public Final()
         {
         }
      }

      protected abstract class NamespaceEvent
      {
         public override string ToString()
         {
            return this.GetType().Name;
         }
      }

      /// <summary>
      /// Waitable counterpart of NamespaceEvent, with the same type-name ToString.
      /// </summary>
      protected abstract class NamespaceWaitableEvent : WaitableEvent
      {
         public override string ToString()
         {
            return this.GetType().Name;
         }
      }

      /// <summary>
      /// Base for events tied to a single transfer block; Block is fixed at construction.
      /// </summary>
      protected abstract class BlockEvent : NamespaceEvent
      {
         public readonly ITransferState Block;

         public BlockEvent(ITransferState block)
         {
            this.Block = block;
         }
      }

      protected abstract class OutstandingBlockEvent : BlockEvent
      {
         public abstract long ContentBytes { get; }

         /// <summary>
         /// The base constructor runs before any subclass constructor body, so the block receives
         /// AddOutstanding before the subclass has set its own fields.
         /// </summary>
         public OutstandingBlockEvent(ITransferState block) : base(block)
         {
            block.AddOutstanding(this);
         }
      }

      protected class BlockStartEvent : NamespaceWaitableEvent
      {
         public readonly IWriteContextRoot Write;

         public BlockStartEvent(IWriteContextRoot write)
         {
            this.Write = write;
         }

         public override string ToString()
         {
            // The null-conditional yields an empty string when there is no input change set,
            // giving "BlockStartEvent()".
            return this.GetType().Name + "(" + this.Write.InputChangeSet?.ToString() + ")";
         }
      }

      protected class BlockCompleteEvent : NamespaceEvent
      {
         public readonly ITransferState Block;

         public BlockCompleteEvent(ITransferState block)
         {
            this.Block = block;
         }
      }

      protected class InquiryTransferStatusEvent : NamespaceWaitableEvent
      {
         // ACT:  Owner relay event is marshalled, so it is ok to have the done variables.
         public int ActiveBlocks;
         /// <summary>
         /// Unlike the other events, these counters are writable public fields, so whoever handles
         /// the inquiry can fill them in on the event itself.
         /// </summary>
         public int ActiveItems;
         public long ActiveBytes;

         public InquiryTransferStatusEvent()
         {
         }
      }

      protected class AttributeInsertEvent : NamespaceWaitableEvent
      {
         // ACT:  Owner relay event is marshalled, so it is ok to have the done variables.
         public readonly NamespaceEventArgs Args;
         /// <summary>
         /// Read through Args on each access, so it always matches Args.Change.
         /// </summary>
         public Change Change { get { return this.Args.Change; } }

         public AttributeInsertEvent(NamespaceEventArgs args)
         {
            this.Args = args;
         }
      }


      protected class ErrorEvent : NamespaceEvent
      {
         public readonly Exception Error;

         public ErrorEvent(Exception error)
         {
            this.Error = error;
         }
      }

      /// <summary>
      /// This event and the two below carry no data; the type alone identifies the request.
      /// </summary>
      protected class ShutdownEvent : NamespaceEvent
      {
      }

      protected class CloseEvent : NamespaceEvent
      {
      }

      protected class ValidateUnloadEvent : NamespaceEvent
      {
      }

      #endregion
   }
}
