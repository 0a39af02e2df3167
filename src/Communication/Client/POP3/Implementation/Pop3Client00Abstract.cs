/*
 * Defines the shared shape of a POP3 client built as an event-driven state machine: its constants,
 * the abstract members that derived layers implement, tracing helpers, and the nested state and
 * event classes. States mark the connecting, authenticating, command, ready and closing phases.
 * Events carry caller requests and asynchronous completions into the machine, and waitable events
 * let a caller block until a handler calls Complete. Command states pair an outgoing command line
 * with handlers for the status reply and any multi-line data, where a lone "." ends the data.
 * MessageContent turns reads on a returned content stream into queued requests served from the
 * command buffer.
 */
using Common;
using Communication.Client.POP3.Abstract;
using Communication.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using Communication.Client.POP3.Exceptions;

namespace Communication.Client.POP3.Implementation
{
   // data and methods internal to the client implementation
   public abstract partial class Pop3Client00Abstract : IPop3ClientToStream, IDisposable
   {
      /// <summary>
      /// 995 is the well-known port for POP3 over implicit TLS.
      /// </summary>
      public const Int32 DefaultPort = 995;
      public const Double PromptTimeout = 5.0;
      /// <summary>
      /// TrySatisfy uses this as a threshold: a reader buffer smaller than this many bytes only
      /// triggers a warning, and the read still proceeds.
      /// </summary>
      public const Int32 MaximumLineLength = 126;

      /// <summary>
      /// When set, the machine logs state transitions even if the events trace flag is off.
      /// </summary>
      public Boolean
            ShowState;

      /// <summary>
      /// Pop3Client02Connect first sets this to the raw network stream, then to the TLS stream once
      /// a handshake succeeds.
      /// </summary>
      protected abstract Stream
            ActiveStream { get; } // polymorphism following the TLS handshake

      protected abstract CommandBuffer
            CB { get; }

      public abstract String
            HostName { get; set; }

      public abstract IEnumerable<Exception>
            Errors { get; }

      public abstract Boolean
            InitiallySecure { get; set; }

      public abstract Boolean
            IsSecure { get; }

      public abstract Int32
            Port { get; set; }

      public abstract TimerScheduler
            Scheduler { get; }

      protected abstract Pop3Client
            Client { get; }

      protected abstract void
            Dispose(Boolean disposing);

      protected abstract void
            SetState(StateBase snew);

      protected abstract void // manage state transitions as required
            ReadBegin(); // issue a begin read operation in the correct state

      protected abstract Int32 // manage state transitions as required
            ReadContent(Pop3ClientReadStream crs, Byte[] buffer, Int32 offset, Int32 count);

      protected abstract void // manage state transitions as required
            CommandComplete(); // called when message content stream is finished

      protected abstract void
            ProcessSend(SendEvent e);

      protected abstract void
            ProcessWrite(WriteEvent e);

      protected abstract void
            ProcessReceive(ReceiveEvent e);

      protected abstract void // out of state-machine error handler
            ProcessError(ErrorEvent e);

      /// <summary>
      /// Evaluated on every access, so turning the trace flag on or off takes effect immediately.
      /// </summary>
      public Boolean
            ShowCommands => ClassTrace.IsTraceEnabled(typeof(Pop3ClientCommandTraceFlag));

      public Boolean
            ShowEvents => ClassTrace.IsTraceEnabled(typeof(Pop3ClientEventsTraceFlag));

      /// <summary>
      /// The client's name is padded to 30 characters so that log lines from several clients stay
      /// in aligned columns.
      /// </summary>
      protected void
            Trace(String message) => Log.Debug("[" + ToString().PadRight(30) + "] {0}", message);

      protected void
            Warning(String message) => Log.Warning("[" + ToString().PadRight(30) + "] {0}", message);

      /// <summary>
      /// "&lt;====" marks outbound command lines and "====&gt;" marks inbound ones; both are logged
      /// only while command tracing is enabled.
      /// </summary>
      protected void
            TraceSend(String message)
      {
         if (ShowCommands)
         {
            Log.Debug("[" + ToString().PadRight(30) + "] <==== {0}", message);
         }
      }

      protected void
            TraceReceive(String message)
      {
         if (ShowCommands)
         {
            Log.Debug("[" + ToString().PadRight(30) + "] ====> {0}", message);
         }
      }

      protected void
            TraceIO(String message) => Log.Network("{0}", message);

      /// <summary>
      /// In Pop3Client02Connect this queues a CloseEvent and blocks until it completes.
      /// </summary>
      public void
            Dispose() => Dispose(true);

      /// <summary>
      /// An explicit interface implementation lets the read stream reach the protected ReadContent
      /// without exposing it on the public surface.
      /// </summary>
      Int32 IPop3ClientToStream.ReadContent(Pop3ClientReadStream crs, Byte[] buffer, Int32 offset, Int32 count) => // called by POP3 client read stream
         ReadContent(crs, buffer, offset, count);

      // ==========================================================
      //            client state machine state objects
      // ==========================================================
      protected abstract class StateBase
      { // base class for the POP3 client state machine system

         public override String // override in all derived classes return name
               ToString() => GetType().Name; // default return type name
      }

      protected abstract class Connecting : StateBase // connection not yet established
      {
      }

      /// <summary>
      /// Defaults to true because each authentication step waits for a server reply.
      /// </summary>
      protected abstract class Authenticate : StateBase, IReceiveIndicator
      {
         public virtual Boolean ExpectingData { get; } = true;
      }

      /// <summary>
      /// Holds the caller's waitable event: OnError completes it with the exception and Finish
      /// completes it with no error. By default a single-line reply is expected; subclasses
      /// override ExpectingData for multi-line replies.
      /// </summary>
      protected abstract class Command : StateBase, IReceiveData
      {
         private readonly WaitableEvent _e;

         public Command(WaitableEvent e) => _e = e;

         public virtual Boolean ExpectingData { get; } = false;

         public abstract String GetInitialCommand();

         public abstract Boolean OnSuccess(Pop3Client client, String line);

         public virtual void OnError(Exception ex) => _e.Complete(ex);

         /// <summary>
         /// A line consisting of a single "." is the POP3 multi-line terminator and ends the data;
         /// all other lines are ignored by default.
         /// </summary>
         public virtual Boolean OnData(String line) => ".".Equals(line);

         public virtual void Finish() => _e.Complete(null);
      }

      // AUTHENTICATE state
      protected class RequestCapabilities : Authenticate, IReceiveData
      {
         /// <summary>
         /// Capability lines are collected here; the HashSet silently drops duplicates.
         /// </summary>
         public readonly HashSet<String>
               Items = new HashSet<String>();

         /// <summary>
         /// The terminating "." is not added to Items; returning true signals that the listing has
         /// ended.
         /// </summary>
         public Boolean OnData(String line)
         {
            if (".".Equals(line))
            {
               return true;
            }

            Items.Add(line);
            return false;
         }
      }

      protected class RequestSecuritySwitch : Authenticate { }

      /// <summary>
      /// Because it implements ISupportSecuritySwitch, ProcessSwitchToSecure can wrap this state in
      /// SwitchSecurity and restore it after the handshake.
      /// </summary>
      protected class SecurityUpgrading : StateBase, ISupportSecuritySwitch { }

      protected class AuthenticateUser : Authenticate { }

      protected class AuthenticatePassword : Authenticate { }

      // CONNECTING states
      protected class ResolvingHost : Connecting { }

      /// <summary>
      /// Tries the resolved addresses one at a time, in array order.
      /// </summary>
      protected class ConnectingSocket : Connecting
      {
         public readonly ConnectBeginEvent
               E;

         private Int32
               _index = 0;

         public ConnectingSocket(ConnectBeginEvent e) => E = e;

         /// <summary>
         /// For example, with two addresses the first two calls return them and advance _index to
         /// 2. The third call returns false with null, and ConnectBegin then queues an "out of
         /// available addresses" error. A null entry in the array also stops the walk.
         /// </summary>
         public Boolean TryGetNextIP(out IPAddress result)
         {
            result = _index < E.IPs.Length ? E.IPs[_index++] : null;
            return result != null;
         }
      }

      protected class ConnectingSecurity : Connecting { }

      // COMMAND states
      protected class Initial : StateBase { }

      protected class Connected : StateBase { }

      protected class ReadPrompt : StateBase, IReceiveIndicator
      {
         public Boolean ExpectingData { get; } = true;
      }

      /// <summary>
      /// Remembers the state that was active before the TLS upgrade, so ProcessSecurityComplete can
      /// return to it once the handshake succeeds.
      /// </summary>
      protected class SwitchSecurity : StateBase
      {
         public readonly StateBase Previous;

         public SwitchSecurity(StateBase previous)
         {
            Previous = previous;
         }
      }

      // READY states
      protected interface IReadyState
      {
         /// <summary>
         /// Ready reports null here; Failed reports the exception that caused the failure.
         /// </summary>
         public Exception Error { get; }
      }

      protected interface IReceiveData : IReceiveIndicator
      {
         Boolean OnData(String line);
      }

      protected interface IReceiveIndicator
      {
         Boolean ExpectingData { get; }
      }

      protected class Ready : StateBase, IReadyState
      {
         public Exception Error { get; } = null;
      }

      /// <summary>
      /// ProcessError enters this state carrying the error. A later error that arrives while
      /// already in Failed is only reported and does not replace the state.
      /// </summary>
      protected class Failed : StateBase, IReadyState
      {
         private readonly Exception
               _error;

         public Exception Error => _error;

         public Failed(Exception error) => _error = error;
      }

      protected class MessageCommand : Command
      {
         private readonly GetMessageEvent
               _e;

         public MessageCommand(GetMessageEvent e) : base(e) => _e = e;

         public override Boolean // override to expect multi-line response
               ExpectingData { get; } = true;

         /// <summary>
         /// Builds a RETR command from the message index, for example "RETR 3".
         /// </summary>
         public override String
               GetInitialCommand() => String.Concat("RETR ", _e.Index);

         /// <summary>
         /// On a positive reply, creates the content stream and a MessageContent state bound to it,
         /// switches the client to that state, and completes the caller's request at once. The
         /// caller then reads the message body through the stream.
         /// </summary>
         public override Boolean
               OnSuccess(Pop3Client client, String line)
         {
            var crs = new Pop3ClientReadStream(client);
            var smc = new MessageContent(client, this, crs);

            client.SetState(smc);

            _e.Result = crs;
            _e.Complete();

            return false;
         }

         /// <summary>
         /// The base Finish would complete the event a second time with null; the event was already
         /// completed in OnSuccess.
         /// </summary>
         public override void Finish()
         { // nop on purpose -- keep stream open until its closed
         }
      }

      protected class MessageContent : StateBase, IReceiveIndicator
      {
         private readonly Pop3ClientReadStream
               _crs;

         private readonly Pop3Client
               _client;

         private ReadContentEvent
               _pending;

         private Boolean
               _done;

         /// <summary>
         /// Stays true until the command buffer reports the end of the message content.
         /// </summary>
         public Boolean
               ExpectingData => !_done;

         public MessageContent(Pop3Client client, MessageCommand e, Pop3ClientReadStream crs)
         {
            _client = client;
            _crs = crs;
         }

         // THIS CODE CHUNK MIMICS THE STREAM READ FROM THE SERVER CONNECTION

         public void
               SatisfyReader(ReadContentEvent e)
         {
            // Rejects reads from any stream other than the one this state created, such as a
            // stream left over from an earlier RETR.
            if (!ReferenceEquals(e.CRS, _crs))
            {
               throw new ArgumentException("E2586-02: POP3 specified stream is no longer the current content stream.");
            }

            // Only one read may be outstanding at a time.
            if (_pending != null)
            {
               throw new InvalidOperationException("E2586-03: POP3 another read request is already pending.");
            }

            _pending = e;
            TrySatisfy();
         }

         /// <summary>
         /// A read is completed when bytes arrive or the content ends. Otherwise it stays pending
         /// for a later call. Once the content has ended, the next pending read completes with
         /// Result 0 and the command is reported complete.
         /// </summary>
         public void
               TrySatisfy()
         {
            var count = 0;
            ReadContentEvent e = null;

            if (_pending != null)
            {
               if (_done)
               {
                  e = _pending;
                  _pending = null;

                  // Example: the final bytes were delivered and _done became true. The following
                  // read lands here, completes with the default Result of 0 (end of stream), and
                  // lets the client leave the content state.
                  _client.CommandComplete();
               }
               else
               {
                  count = _pending.Count;

                  if (count < MaximumLineLength)
                     Log.Warning("W2586-07: POP3 message content request buffer insufficient.");

                  // count goes in as the reader's Count and comes back as the value reported in
                  // Result; the call returns true when the content has ended.
                  _done = _client.CB.ReadContent(_pending.Buffer, _pending.Offset, ref count, false);

                  // Example: for a 4096-byte request that receives 300 bytes, the read completes
                  // with 300. If 0 bytes arrive and the content has not ended, the request stays
                  // pending.
                  if (_done || count > 0)
                  {
                     e = _pending;
                     _pending = null;
                     e.Result = count;
                  }
               }
            }

            // Completion happens last, after _pending is cleared, so a new read issued from the
            // completion is accepted rather than rejected as a duplicate.
            if (e != null)
            {
               e.Complete();
            }
         }

         public void
               Cancel()
         {
            // Fails the outstanding read with an exception so its waiter is released.
            if (_pending != null)
            {
               _pending.Complete(new Exception("The request was cancelled."));
               _pending = null;
            }
         }
      }

      protected class DeleteCommand : Command
      {
         private readonly Int64 _index;

         public DeleteCommand(DeleteMessageEvent e) : base(e) => _index = e.Index;

         public override Boolean // override to expect multi-line response
               ExpectingData { get; } = true;

         /// <summary>
         /// Builds a DELE command from the message index, for example "DELE 3".
         /// </summary>
         public override String
               GetInitialCommand() => String.Concat("DELE ", _index);

         public override Boolean
               OnSuccess(Pop3Client client, String line) => true;
      }

      // CLOSING states
      protected class Quitting : StateBase, IReceiveIndicator
      {
         /// <summary>
         /// True because QUIT is followed by a server reply.
         /// </summary>
         public Boolean
               ExpectingData { get; } = true;
      }

      protected class Closing : StateBase { }

      protected class Final : StateBase { }

      // ==========================================================
      //            client state machine events objects
      // ==========================================================
      protected abstract class Pop3ClientEvent
      { // base class for POP3 client events

         public override String // override in all derived classes return name
               ToString() => GetType().Name; // default return type name
      }

      protected abstract class Pop3ClientWaitableEvent : WaitableEvent
      {
         public override String ToString() => GetType().Name;
      }

      /// <summary>
      /// Carries the IAsyncResult from a Begin callback back into the machine, so the matching End
      /// call runs during event processing.
      /// </summary>
      protected abstract class AsyncResultEvent : Pop3ClientEvent
      { // integrate the asynchronous operation state into the POP3 machine
         
         public readonly IAsyncResult
               AR;

         public AsyncResultEvent(IAsyncResult ar)
         {
            AR = ar;
         }
      }

      protected abstract class MessageEvent : Pop3ClientWaitableEvent
      {
         public readonly Int64
               Index;

         public MessageEvent(Int64 index)
         {
            Index = index;
         }
      }

      // manage global state events
      protected class ConnectEvent : Pop3ClientWaitableEvent { }

      protected class ConnectBeginEvent : Pop3ClientEvent
      {
         public readonly IPAddress[] IPs;

         /// <summary>
         /// Used when the host name is a literal address or "localhost"; the array form carries DNS
         /// results.
         /// </summary>
         public ConnectBeginEvent(IPAddress ip) : this(new IPAddress[] { ip })
         {
         }

         public ConnectBeginEvent(IPAddress[] ips)
         {
            IPs = ips;
         }
      }

      protected class ConnectionReadyEvent : Pop3ClientEvent { }

      protected class WriteEvent : Pop3ClientEvent
      {
         public readonly Byte[] Buffer;
         public readonly Int32 Offset;
         public readonly Int32 Count;

         public WriteEvent(Byte[] buffer, Int32 offset, Int32 count)
         {
            Buffer = buffer;
            Offset = offset;
            Count = count;
         }
      }

      protected class WriteCompleteEvent : Pop3ClientEvent
      {
         public readonly IAsyncResult AR;

         public WriteCompleteEvent(IAsyncResult ar) => AR = ar;
      }

      protected class ReceiveEvent : Pop3ClientEvent { }

      protected class ReadCompletedEvent : AsyncResultEvent
      {
         public ReadCompletedEvent(IAsyncResult ar) : base(ar) { }
      }

      protected class SendEvent : Pop3ClientEvent { }

      // IPop3Client interface events
      protected class GetHeadersEvent : Pop3ClientWaitableEvent
      {
         // IN / OUT
         public Int64
               MessageCount; // maximum # to get / actual # retrieved

         public Int64
               TotalSize;

         // OUT
         public IEnumerable<Pop3MessageHeader>
               Result;
      }

      /// <summary>
      /// Result is set by MessageCommand.OnSuccess to the stream the caller reads the message from.
      /// </summary>
      protected class GetMessageEvent : MessageEvent
      {
         public Stream
               Result; // read message content stream

         public GetMessageEvent(Int64 index) : base(index) { }
      }

      protected class DeleteMessageEvent : MessageEvent
      {
         public DeleteMessageEvent(Int64 index) : base(index) { }
      }

      /// <summary>
      /// Result is set by TrySatisfy to the number of bytes delivered; 0 signals the end of the
      /// content.
      /// </summary>
      protected class ReadContentEvent : Pop3ClientWaitableEvent
      {
         // IN
         public readonly Pop3ClientReadStream // one active content stream at a time
                     CRS;

         public readonly Byte[]
                     Buffer;

         public readonly Int32
                     Offset,
                     Count;

         // OUT
         public Int32
                     Result;

         public ReadContentEvent(Pop3ClientReadStream crs, Byte[] buffer, Int32 offset, Int32 count)
         {
            CRS = crs;
            Buffer = buffer;
            Offset = offset;
            Count = count;
         }
      }

      protected class CommandCompletedEvent : Pop3ClientEvent
      {
      }

      // manage closing events
      protected class QuitEvent : Pop3ClientWaitableEvent { }

      // manage global error events -- abort all queues
      protected class ErrorEvent : Pop3ClientEvent
      {
         public readonly Exception Error;

         public ErrorEvent(Exception error)
         {
            Error = error;
         }
      }
   }
}
