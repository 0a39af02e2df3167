/*
 * Provides an abstract read-only Stream whose Read calls are routed through an event state machine
 * instead of running directly on the caller. Read wraps its arguments in a ReadEvent, queues it,
 * waits on it, and then either returns the event's Result or rethrows its Error inside a
 * MimeFormatException. The registered ReadEvent handler calls OnReadContent, which subclasses
 * override to fill the buffer, and any exception it throws is stored on the event through
 * Complete. The machine logs state changes and events when trace flags are on and forwards every
 * state change to OnStateChanged. A static table maps header names, ignoring case, to typed header
 * classes for ParseHeader.
 */
using Common;

using Serialization.MIME.Exceptions;
using Serialization.MIME.Headers;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;

namespace Serialization.MIME
{
    public abstract class InternetStream : Stream
    {
        public const int DefaultBufferSize = 4096;

        #region State

        /// <summary>
        /// States are told apart by their class, and ToString gives the class name so the log lines
        /// show readable state names.
        /// </summary>
        protected abstract class StateBase
        {
            public override string ToString()
            {
                return this.GetType().Name;
            }
        }

        protected class Initial : StateBase
        {
        }

        protected class Processing : StateBase
        {
        }

        /// <summary>
        /// A terminal state that keeps the exception that caused the failure, so later code can
        /// still report it.
        /// </summary>
        protected class Failed : StateBase
        {
            public readonly Exception Error;

            public Failed(Exception error)
            {
                Error = error;
            }
        }

        protected class EndOfFile : StateBase
        {
        }

        protected class Closed : StateBase
        {
        }

        /// <summary>
        /// Marks a state that starts a new item, whose headers replace those of the previous one.
        /// </summary>
        protected interface IHeadersReset
        {
        }

        #endregion

        #region Private: Machine

        protected abstract class InternetStreamEvent
        {
            public override string ToString()
            {
                return this.GetType().Name;
            }
        }

        protected abstract class InternetStreamWaitableEvent : WaitableEvent
        {
            public override string ToString()
            {
                return this.GetType().Name;
            }
        }

        /// <summary>
        /// Adapts the generic state machine to this stream by routing logging and state-change
        /// notifications back to the owning InternetStream.
        /// </summary>
        private class Machine : EventStateMachine<object, StateBase>
        {
            private readonly InternetStream _parent;

            public Machine(InternetStream parent)
                : base(new Initial())
            {
                _parent = parent;
            }

            protected override void OnAfterStateChange(StateBase sold, StateBase snew)
            {
                base.OnAfterStateChange(sold, snew);

                // State changes are logged when either ShowEvents or ShowState is on, but single
                // events are logged only under ShowEvents.
                if (_parent.ShowEvents || _parent.ShowState)
                {
                    Log.Information("[{0,-30}] state [{1,-40}] ====> [{2}]", _parent, sold, snew);
                }

                _parent.OnStateChanged(sold, snew);
            }

            protected override void OnBeforeEventProcess(object e)
            {
                if (_parent.ShowEvents)
                {
                    Log.Debug("[{0,-30}] state [{1,-40}] +++++ [{2}]", _parent, State, e);
                }

                base.OnBeforeEventProcess(e);
            }

            protected override void OnAfterEventProcess(object e)
            {
                base.OnAfterEventProcess(e);

                if (_parent.ShowEvents)
                {
                    Log.Debug("[{0,-30}] state [{1,-40}] ----- [{2}]", _parent, State, e);
                }
            }

            /// <summary>
            /// Compares by reference, so two different instances of the same state class count as
            /// different states.
            /// </summary>
            protected override bool AreStatesEqual(StateBase sold, StateBase snew)
            {
                return object.ReferenceEquals(sold, snew);
            }
        }

        protected class WriteEvent : InternetStreamWaitableEvent
        {
            public readonly byte[] Buffer;
            public readonly int Offset;
            public readonly int Count;

            public WriteEvent(byte[] buffer, int offset, int count)
            {
                this.Buffer = buffer;
                this.Offset = offset;
                this.Count = count;
            }

            public override string ToString()
            {
                return base.ToString() + "(" + Count.ToString() + ")";
            }
        }

        protected class ReadEvent : InternetStreamWaitableEvent
        {
            public readonly byte[] Buffer;
            public readonly int Offset;
            public readonly int Count;

            public ReadEvent(byte[] buffer, int offset, int count)
            {
                this.Buffer = buffer;
                this.Offset = offset;
                this.Count = count;
            }

            /// <summary>
            /// Filled in by the read handler and returned by Read as the number of bytes read.
            /// </summary>
            public int Result;

            /// <summary>
            /// Shows Result rather than Count, so an event logged before processing shows 0.
            /// </summary>
            public override string ToString()
            {
                return base.ToString() + "(" + Result.ToString() + ")";
            }
        }

        protected class FlushEvent : InternetStreamWaitableEvent
        {
            public FlushEvent()
            {
            }
        }

        protected class ErrorEvent : InternetStreamEvent
        {
            public readonly Exception Error;

            public ErrorEvent(Exception error)
            {
                Error = error;
            }

            public override string ToString()
            {
                // The null-conditional chain prints an empty name when Error is null instead of
                // throwing.
                return this.GetType().Name + "(" + Error?.GetType()?.Name + ")";
            }
        }

        #endregion

        #region Protected: State

        private readonly Machine _machine;
        protected StateBase State { get { return _machine.State; } }

        protected void SetState(StateBase snew)
        {
            _machine.SetState(snew);
        }

        /// <summary>
        /// Returns the same event so callers can queue and then wait on it in one expression, as
        /// Flush and Write do.
        /// </summary>
        protected T QueueEvent<T>(T e)
        {
            _machine.QueueEvent(e);
            return e;
        }

        protected void AddHandler<T>(Action<T> a)
        {
            _machine.AddHandler(a);
        }

        #endregion

        #region Protected: Header serialization

        /// <summary>
        /// Maps header names to the typed header classes that ParseHeader creates.
        /// </summary>
        protected static readonly Dictionary<string, Type> _headertypes;

        #endregion

        #region Protected: Infrastructure

        /// <summary>
        /// Shared by all instances and advanced with Interlocked.Increment, so each instance gets a
        /// distinct ID even when created on several threads; the first gets 10000001.
        /// </summary>
        private static int _seed = 10000000;

        protected InternetStream()
        {
            // The machine must exist before AddHandler, which calls into it.
            _machine = new Machine(this);
            AddHandler<ReadEvent>(ProcessRead);
            AddHandler<WriteEvent>(ProcessWrite);
            this.ID = Interlocked.Increment(ref _seed);
        }

        public bool EnableUTF8
        {
            get;
            set;
        }

        protected bool IsProcessing
        {
            get { return _machine.IsProcessing; }
        }

        protected int ID
        {
            get;
        }

        static InternetStream()
        {
            // The comparer ignores case, so the mixed casing of the keys below does not matter:
            // "CONTENT-TYPE" and "content-type" both find ContentTypeHeader.
            _headertypes = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
            _headertypes.Add("content-disposition", typeof(ContentDispositionHeader));
            _headertypes.Add("Content-Transfer-Encoding", typeof(ContentTransferEncodingHeader));
            _headertypes.Add("Content-Type", typeof(ContentTypeHeader));
            _headertypes.Add("from", typeof(FromHeader));
            _headertypes.Add("message-id", typeof(MessageIdentificationHeader));
            _headertypes.Add("reply-to", typeof(ReplyToIdentificationHeader));
            _headertypes.Add("date", typeof(DateHeader));
            _headertypes.Add("subject", typeof(SubjectHeader));
            _headertypes.Add("to", typeof(ToHeader));
            _headertypes.Add("cc", typeof(CcHeader));
            _headertypes.Add("received", typeof(ReceivedHeader));
            _headertypes.Add("return-path", typeof(ReturnPathHeader));
            _headertypes.Add("dkim-signature", typeof(DkimSignatureHeader));
            _headertypes.Add("mime-version", typeof(MIMEVersionHeader));
        }

        #endregion

        #region Public: Verbose

        public virtual bool Verbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(InternetStreamVerboseTraceFlag));
            }
        }

        public virtual bool ShowWarnings
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(InternetStreamWarningsTraceFlag));
            }
        }

        public virtual bool ShowState
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(InternetStreamStateTraceFlag));
            }
        }

        public virtual bool ShowEvents
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(InternetStreamEventsTraceFlag));
            }
        }

        public virtual bool ShowStack
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(InternetStreamStackTraceFlag));
            }
        }

        public virtual bool ShowIO
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(InternetStreamIOTraceFlag));
            }
        }

        /// <summary>
        /// Writes only when the verbose trace flag is on, prefixed with this stream's ToString.
        /// </summary>
        protected void Trace(string message)
        {
            if (Verbose)
            {
                Log.Debug("[{0,-30}] {1}", this, message);
            }
        }

        protected void Warning(string message)
        {
            if (ShowWarnings)
            {
                Log.Warning("{0}", message);
            }
        }

        #endregion

        #region Public: Reading

        /// <summary>
        /// Sealed so that subclasses customise reading through OnReadContent and not by bypassing
        /// the event queue.
        /// </summary>
        public sealed override int Read(byte[] buffer, int offset, int count)
        {
            ReadEvent e = new ReadEvent(buffer, offset, count);
            QueueEvent(e);
            e.Wait();

            // A handler reports failure by completing the event with an exception; it is wrapped
            // here so the caller sees a MimeFormatException with the cause as inner exception.
            if (e.Error != null)
            {
                throw new MimeFormatException("E2590-14: MIME [" + this + "] failed to read content.", e.Error);
            }

            return e.Result;
        }

        #endregion

        #region Public: Header parsing

        /// <summary>
        /// Known names are created by reflection with the (name, value) constructor arguments, so
        /// each mapped type needs a constructor that takes two strings; for example "Subject" gives
        /// a SubjectHeader. Any other name gives a SomeInternetHeader.
        /// </summary>
        public static IMimeHeader ParseHeader(string name, string value)
        {
            if (_headertypes.TryGetValue(name, out Type type))
            {
                return (InternetHeader)Activator.CreateInstance(type, name, value);
            }
            else
            {
                return new SomeInternetHeader(name, value);
            }
        }

        #endregion

        #region Protected: Event handling

        protected virtual void OnStateChanged(StateBase sold, StateBase snew)
        {
        }

        /// <summary>
        /// Guards methods that must run inside, or outside, event processing; throws
        /// InvalidOperationException when the machine's IsProcessing differs from inside.
        /// </summary>
        protected void ValidateEventProcessing(bool inside)
        {
            if (_machine.IsProcessing != inside)
            {
                throw new InvalidOperationException("[" + this + "] must" + (inside ? "" : " not") + " be in event-processing.");
            }
        }

        /// <summary>
        /// Catches exceptions from OnReadContent and stores them on the event, so they reach the
        /// thread waiting in Read and do not escape the handler.
        /// </summary>
        protected void ProcessRead(ReadEvent e)
        {
            try
            {
                OnReadContent(e);
            }
            catch (Exception ex)
            {
                e.Complete(ex);
            }
        }

        /// <summary>
        /// The default rejects every write by completing the event with a NotSupportedException;
        /// writable subclasses override this.
        /// </summary>
        protected virtual void ProcessWrite(WriteEvent e)
        {
            try
            {
                throw new NotSupportedException("E2204-25: stream [" + this + "] does not support write.");
            }
            catch (Exception ex)
            {
                e.Complete(ex);
            }
        }

        #endregion

        #region Protected: Read

        /// <summary>
        /// Override point for reading: fill e.Buffer from e.Offset, up to e.Count bytes, and set
        /// e.Result.
        /// </summary>
        protected virtual void OnReadContent(ReadEvent e)
        {
            throw new NotSupportedException("E2584-09: [" + this + "] does not support reading.");
        }

        #endregion
    }
}
