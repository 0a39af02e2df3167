/*
 * Shared base for engines. It declares the lifecycle and work hooks that subclasses supply (open,
 * close, connect, execute, schema load, low-level read and write), plus logging helpers gated by
 * trace flags. It also nests the state classes and the event classes. States are marker types
 * tagged with ICanExecute, ITransitioning or ICompleteTransition. Events are plain or waitable
 * objects that carry requests and their results between callers and the processing code. Each
 * instance gets a sequence number that appears in its ToString and in every log header written
 * through the Trace helpers.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Threading;
using System.Buffers;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;
using SQL2DB.Op;
using SQL2DB.Parser;
using SQL2DB.PhysicalSchema;
using SQL2DB.Records;
using SQL2DB.Tokens;
using SQL2DB.Extensions;

namespace SQL2DB.Engine.Implementation
{
    internal abstract partial class Engine00Abstract : IEngine
    {
        protected const int ReadBufferSize = 4096;
        private bool _traceschema; // option
        /// <summary>
        /// Shared across all instances; Interlocked.Increment in the constructor gives each new
        /// engine a distinct sequence number even when engines are built on several threads, e.g.
        /// the first engine gets 1 and the second 2.
        /// </summary>
        private static int _seqseed;
        private int _sequence;
        private bool _verbose;

        public abstract string FilesDirectory { get; set; }
        public abstract string CatalogName { get; set; }

        public abstract bool IsOpen { get; }
        protected abstract bool IsProcessing { get; } // note: processing state does not follow transition

        public abstract ISQLCompiler Parser { get; }
        protected abstract StateBase State { get; }

        public abstract void Open();
        public abstract void Close();
        public abstract IDataEngineResult Execute(object argument, EngineExecuteOptions options = null);

        protected abstract bool BeginConnect();
        protected abstract bool BeginClose();

        protected abstract void ValidateEventProcessing(bool isprocessing);
        protected abstract bool ValidateSchemaPresent(ValidateSchemaEvent e);
        protected abstract LogicalConnection AllocateConnection();
        protected abstract LogicalConnection ValidateConnection(object argument);
        protected abstract void ReleaseConnection(LogicalConnection lc);
        protected abstract void ProcessCatalogAction(CatalogActionEvent e);
        protected abstract void WriteLowLevel(LogicalConnection lc, byte[] commandcode);
        protected abstract System.IO.Stream ReadLowLevel(LogicalConnection lc);
        protected abstract void UseCatalog(LogicalConnection lc);
        protected abstract EngineExecuteResult ExecuteWork(LogicalConnection lc, byte[] code);
        protected abstract void LoadSchema(string sql);
        protected abstract byte[] ConvertToCommandCode(object argument);

        protected virtual bool IsInstallationSupported => false;

        protected Engine00Abstract()
        {
            _sequence = Interlocked.Increment(ref _seqseed);
        }

        /// <summary>
        /// These four switches read the global class-trace settings on every access, so toggling a
        /// trace flag at runtime takes effect without recreating the engine.
        /// </summary>
        protected virtual bool ShowEvents => Common.ClassTrace.IsTraceEnabled(typeof(EngineEventsTraceFlag));
        protected virtual bool ShowState => Common.ClassTrace.IsTraceEnabled(typeof(EngineStateTraceFlag));
        protected virtual bool ShowMessages => Common.ClassTrace.IsTraceEnabled(typeof(EngineMessagesTraceFlag));
        protected virtual bool ShowExecute => Common.ClassTrace.IsTraceEnabled(typeof(EngineExecuteTraceFlag));
        public bool ShowMessage { get; set; }
        public bool ShowInstructions { get; set; }
        /// <summary>
        /// True when set explicitly or when the schema trace flag is on; the setter changes only
        /// the explicit part, so assigning false cannot suppress an enabled trace flag.
        /// </summary>
        public bool ShowSchema { get => _traceschema || Common.ClassTrace.IsTraceEnabled(typeof(EngineAdapterSchemaTraceFlag)); set => _traceschema = value; }
        /// <summary>
        /// Same pattern as ShowSchema: the explicit flag is ORed with the verbose trace flag.
        /// </summary>
        public bool Verbose { get => _verbose || Common.ClassTrace.IsTraceEnabled(typeof(EngineVerboseTraceFlag)); set => _verbose = value; }
        protected static bool ShowInstallation => false;

        protected bool ShowHandles => Common.ClassTrace.IsTraceEnabled(typeof(EngineHandlesTraceFlag));

        /// <summary>
        /// E.g. the second engine created in the process, if it is an InProcessDataEngineAdapter,
        /// prints as InProcessDataEngineAdapter(2); log headers use this text.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + "(" + _sequence + ")";
        }


        #region trace/event helpers

        /// <summary>
        /// Calls to this method are removed at compile time unless the VERBOSE symbol is defined,
        /// so its argument expressions are not evaluated either.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void TraceVM(string message)
        {
            Common.Log.Debug("[{0,-30}] {1}", this, message);
        }

        /// <summary>
        /// Compiled in only for DEBUG builds, and even then it logs only when the handles trace
        /// flag is enabled.
        /// </summary>
        [Conditional("DEBUG")]
        protected void TraceVMHandle(string message)
        {
            Trace(ShowHandles, message);
        }

        /// <summary>
        /// The header left-aligns the engine's ToString in a 30-character column before the
        /// message; the data array is attached unformatted.
        /// </summary>
        protected void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
        {
            if (condition)
                Common.Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Shortcut that logs at debug severity when the condition holds.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Trace(true, Common.LogSeverity.debug, message, data);
        }

        protected void Warning(string message, params object[] data)
        {
            Warning(true, message, data);
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.CreateWarning().WithHeader(message).WithData(data).Submit();
        }

        /// <summary>
        /// Assertion helper: on a false condition it logs an error with the current stack trace and
        /// then throws ApplicationException carrying the same message.
        /// </summary>
        protected void Check(bool condition, string message)
        {
            if (!condition)
            {
                Common.Log.CreateError().WithHeader(message).WithStackTrace().Submit();
                throw new System.ApplicationException(message);
            }
        }

        protected void ReportUnhandledEvent(object e)
        {
            // Uses the current State's ToString, so the log names the state class (or Failed with
            // its error type) that received the event.
            Common.Log.Warning("W3548-03: [{0}] unhandled event [{1}] in state [{2}].", this, e, State);
        }

        /// <summary>
        /// Only emitted when the messages trace flag is on; trailing CR, LF and spaces are stripped
        /// first, e.g. "done\r\n" becomes "done".
        /// </summary>
        protected void ReportPrint(string message)
        {
            if (ShowMessages)
            {
                message = message.TrimEnd(new[] { '\r', '\n', ' ' });
                Common.Log.Create(Common.LogSeverity.network).WithHeader("M4221-33: VDB catalog " + CatalogName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " message: " + message).Submit();
            }
        }

        /// <summary>
        /// Tolerates a null exception: the type-name slot in the header is then left empty.
        /// </summary>
        protected void ReportError(Exception ex)
        {
            Common.Log.CreateError()
                .WithHeader("E2125-16: SQL2DB engine error [" + ex?.GetType()?.Name + "] in state [" + State + "]:")
                .WithExceptionData(ex)
                .Submit();
        }


        #endregion

        /// <summary>
        /// Exposes connections to callers as object so the internal LogicalConnection type stays
        /// hidden; CloseConnection casts it back.
        /// </summary>
        public object OpenConnection()
        {
            return AllocateConnection();
        }

        public void CloseConnection(object lc)
        {
            // A value that is not a LogicalConnection makes the cast throw InvalidCastException
            // before ReleaseConnection is reached.
            ReleaseConnection((LogicalConnection)lc);
        }

        protected virtual void ValidateBeforeOpen()
        {
        }

        protected virtual void OnConnectingFirstTime()
        {
        }

        /// <summary>
        /// Root of the state hierarchy. The marker interfaces classify states: Opening subclasses,
        /// Opened, SchemaPending, SchemaWait and ClosingUnMount can execute; Opening, Closing,
        /// SchemaPending and SchemaWait are transitioning; Closed, Opened and Failed complete a
        /// transition.
        /// </summary>
        protected abstract class StateBase
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        protected abstract class Opening : StateBase, ICanExecute, ITransitioning
        {
        }

        protected abstract class Closing : StateBase, ITransitioning
        {
        }

        protected class Closed : StateBase, ICompleteTransition
        {
        }

        protected class Installing : Opening
        {
        }

        protected class Connecting : Opening
        {
        }

        protected class SchemaInitialization : Opening
        {
        }

        protected class Opened : StateBase, ICanExecute, ICompleteTransition
        {
        }

        protected class SchemaPending : StateBase, ICanExecute, ITransitioning
        {
        }

        protected class SchemaWait : StateBase, ICanExecute, ITransitioning
        {
        }

        /// <summary>
        /// Terminal state that keeps the error and the state it replaced; ToString appends the
        /// error type, e.g. Failed(IOException).
        /// </summary>
        protected class Failed : StateBase, //  transitioning states can be set to fail
            ICompleteTransition
        {
            public Exception Error { get; }
            public StateBase Previous { get; }

            public Failed(StateBase previous, Exception error)
            {
                Error = error;
                Previous = previous; // informational
            }

            public override string ToString()
            {
                return base.ToString() + "(" + Error?.GetType()?.Name + ")";
            }
        }

        protected class ClosingUnMount : Closing, ICanExecute
        {
        }

        protected class ClosingNotMounted : Closing
        {
        }


        /// <summary>
        /// Events that nobody waits on, as opposed to WaitableEngineEvent, which derives from
        /// Common.WaitableEvent so a caller can block on it.
        /// </summary>
        protected abstract class EngineEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }


        protected abstract class WaitableEngineEvent : Common.WaitableEvent
        {
            public override string ToString()
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Abstract waitable schema event to ensure schema request flag is only once set to true (but multiple initial events may refer to same base object)
        /// </summary>
        protected abstract class WaitableSchemaEvent : WaitableEngineEvent
        {
            /// <summary>
            /// Set through ValidateSchemaEvent.SetRequested; once true, building another
            /// ValidateSchemaEvent with this initiator throws.
            /// </summary>
            public bool SchemaRequested;
        }

        // ReSharper disable once MemberCanBeInternal
        protected class CheckInstallationEvent : WaitableEngineEvent
        {
            public LibraryStatus Status;
        }

        protected class InstallationResultEvent : EngineEvent
        {
            public LibraryStatus Status;
            public bool IsInstalled;
        }

        protected class OpenEvent : WaitableEngineEvent
        {
        }


        protected class ConnectCompleteEvent : EngineEvent
        {
        }

        protected class CloseEvent : WaitableEngineEvent
        {
        }

        /// <summary>
        /// Schema validation request, optionally tied to the waitable event that triggered it.
        /// </summary>
        protected class ValidateSchemaEvent : EngineEvent
        {
            public WaitableSchemaEvent Initiator { get; }

            // ReSharper disable once MemberCanBeInternal
            public ValidateSchemaEvent(WaitableSchemaEvent initiator = null)
            {
                Initiator = initiator;
                if (Initiator?.SchemaRequested ?? false)
                    throw new InvalidOperationException("E2125-08: schema was requested already once, it must not be requested twice.");
            }

            /// <summary>
            /// Marks the initiator as having requested the schema; with no initiator this does
            /// nothing, so initiator-less validations can be created repeatedly.
            /// </summary>
            public void SetRequested()
            {
                if (Initiator != null)
                    Initiator.SchemaRequested = true;
            }
        }


        protected class SchemaModifiedEvent : EngineEvent
        {
        }

        // schema result should never fail / be complete before validation! 
        // after receiving schema ddl, pass to validation step (after executing ddl, if any)
        protected class SchemaReceivedEvent : EngineEvent
        {
            /// <summary>
            /// Carries both the execute event that read the schema and the validation to run next,
            /// so the handler can chain them.
            /// </summary>
            public readonly ValidateSchemaEvent Validate;
            public readonly ExecuteEvent Completed;

            public SchemaReceivedEvent(ExecuteEvent e, ValidateSchemaEvent ev)
            {
                Completed = e;
                Validate = ev;
            }
        }

        // ReSharper disable once MemberCanBeInternal
        protected class SchemaLoadedEvent : EngineEvent
        {
        }


        /// <summary>
        /// Request to compile SQL text; the handler fills Result, which GenerateDynamicCode reads
        /// after the wait completes.
        /// </summary>
        protected class ParseSQLEvent : WaitableEngineEvent
        {
            // options
            public readonly IEnumerable<IParameterInfo> Parameters;
            public readonly SQLParserOptions Options;

            // result
            public IDataEngineCodelet Result;
            public readonly string SQLText;

            public ParseSQLEvent(string sql, IEnumerable<IParameterInfo> p, SQLParserOptions opt)
            {
                SQLText = sql;
                Parameters = p;
                Options = opt;
            }
        }


        /// <summary>
        /// One unit of work to run on a logical connection, with its result stored back on the
        /// event.
        /// </summary>
        protected class ExecuteEvent : WaitableEngineEvent
        {
            public EngineExecuteOptions Options { get; }
            public LogicalConnection LC;

            // ReSharper disable once FieldCanBeMadeReadOnly.Local
            public bool AllocatedLC;
            public readonly object Command;
            public readonly bool IsInternal;
            public readonly bool IsSchemaRead;
            public int Disposition;
            public EngineExecuteResult Result;

            private ExecuteEvent()
            {
            }

            // ReSharper disable once MemberCanBeInternal
            public ExecuteEvent(object command, LogicalConnection c, bool isinternal, bool releaselc, bool schemaread)
                : this()
            {
                Command = command;
                IsInternal = isinternal;
                IsSchemaRead = schemaread;
                AllocatedLC = releaselc;
                Options = new EngineExecuteOptions { LogicalConnection = c };
                LC = (LogicalConnection)Options.LogicalConnection;
            }

            /// <summary>
            /// Caller-facing constructor: missing options are replaced by defaults, in which case
            /// LC comes from those defaults.
            /// </summary>
            public ExecuteEvent(object command, EngineExecuteOptions options = null)
                : this()
            {
                Command = command;
                Options = options ?? new EngineExecuteOptions();
                LC = (LogicalConnection)Options.LogicalConnection;
            }

            public override string ToString()
            {
                // E.g. with connection ID 5 and both schema-read and internal set, the result is
                // ExecuteEvent(5,TypeName,SI), where TypeName is the command's runtime type;
                // without a connection the ID slot is empty.
                return base.ToString() + "(" + LC?.ID + "," + Command.GetType().Name + "," + (IsSchemaRead ? "S" : "") + (IsInternal ? "I" : "") + ")";
            }
        }

        /// <summary>
        /// Completion notice that points back to the finished ExecuteEvent; ToString shows that
        /// event's connection ID, or nothing when either is null.
        /// </summary>
        protected class ExecuteCompleteEvent : EngineEvent
        {
            public readonly ExecuteEvent E;

            public ExecuteCompleteEvent(ExecuteEvent e)
            {
                E = e;
            }

            public override string ToString()
            {
                return base.ToString() + "(" + E?.LC?.ID + ")";
            }
        }


        protected class ReleaseLogicalConnectionEvent : EngineEvent
        {
            public readonly LogicalConnection C;

            public ReleaseLogicalConnectionEvent(LogicalConnection c)
            {
                C = c;
            }
        }


        /// <summary>
        /// Runs an arbitrary action against the catalog; being a WaitableSchemaEvent, it can act as
        /// the initiator of one schema validation.
        /// </summary>
        protected class CatalogActionEvent : WaitableSchemaEvent
        {
            public readonly Action<ICatalog> Action;

            public CatalogActionEvent(Action<ICatalog> action)
            {
                Action = action;
            }
        }


        /// <summary>
        /// Wraps a failure so it can be delivered through the event queue like any other event.
        /// </summary>
        protected class ErrorEvent : EngineEvent
        {
            public Exception Error { get; }

            public ErrorEvent(Exception ex)
            {
                Error = ex;
            }
        }
    }
}
