/*
 * Relays bytes in memory through an event-driven state machine: reads, writes, flushes, handler
 * changes and spooling requests are queued as events and handled by the Process methods registered
 * in the constructor. Writes append to a lazily created MemoryStream, and reads consume from
 * _readposition. A user write that exceeds the free buffer space parks its remainder in _userwrite
 * until a reader drains the buffer. A user read that finds no data parks in _userread until a
 * write or flush requeues it. The state goes Initial, Writing on the first write, Reading or
 * Terminated on flush, Terminated once Reading has consumed everything, and Final on dispose.
 */
using BRIVOTEC.Diagnostics;
using Common;
using Common.Stateful;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVOTEC.Network.Physical.Serialization
{
    using StatefulWrite = StatefulStream.WriteEvent;
    using StatefulRead = StatefulStream.ReadEvent;

    public class RelayStream : StatefulStream
    {
        /// <summary>
        /// Static counter that gives each instance a sequence number for ToString.
        /// </summary>
        private static int _idseed=0;
        private readonly Lazy<MemoryStream> _buffer;
        /// <summary>
        /// Indexed by NotificationKind; each slot holds the combined delegate of all handlers
        /// registered for that kind.
        /// </summary>
        private readonly EventHandler?[] _notifyhandlers;

        public RelayStream()
        {
            _buffer = new Lazy<MemoryStream>(() => new MemoryStream());
            // Both arrays get one slot per NotificationKind value, which relies on
            // WritingCompleted being the last enum member.
            _notifyhandlers = new EventHandler[(int)NotificationKind.WritingCompleted + 1];
            _notifytriggered = new bool[(int)NotificationKind.WritingCompleted + 1];
            // The BufferSize initializer has already run at this point, so the stream starts with
            // 8192 bytes free.
            _bufferavailable = BufferSize;
            AddHandler<StatefulWrite>(ProcessWrite);
            AddHandler<FlushEvent>(ProcessFlush);
            AddHandler<StatefulRead>(ProcessRead);
            AddHandler<RegisterHandlerEvent>(ProcessRegisterHandler);
            AddHandler<EnableSpoolingEvent>(ProcessEnableSpooling);
            AddHandler<TriggerEvent>(ProcessTrigger);
            AddHandler<DisposeEvent>(ProcessDispose);
        }

        public object       DbgState                => State;
        /// <summary>
        /// Builds compact debug text from these parts in order: the id, the read position in hex,
        /// and the first character of the state's text. Next come the unread bytes (---- when none)
        /// and the free buffer space (---- when all BufferSize bytes are free). Then comes + when
        /// more than BufferSize bytes lie past the read position, and finally r or w for a parked
        /// read or write. For example, position 0x100 with 0x200 bytes unread shows 0100, 0200 and
        /// 1E00 (8192 − 512). Reading Buffer here creates the MemoryStream if it does not exist
        /// yet.
        /// </summary>
        public override     string ToString         ()          => "RS(" + _id.ToString("D3")
                                                                         + "," + _readposition.ToString("X4")
                                                                         + "," + State.ToString().Substring(0,1)
                                                                         + ","+(0<DataAvailable?DataAvailable.ToString("X4"):"----")
                                                                         + "," + (BufferAvailable<BufferSize?BufferAvailable.ToString("X4"):"----")
                                                                         + ","+(_readposition + BufferSize < Buffer.Length ? "+":" ")
                                                                         + "," + (_userread==null?" ":"r")
                                                                         + "," + (_userwrite==null?" ":"w")
                                                                         +")";

        protected MemoryStream                      Buffer                  => _buffer.Value;
        protected override bool                     ShowState               => ClassTrace.IsTraceEnabled(typeof(RelayStreamStateTraceFlag));
        protected override bool                     ShowEvents              => ClassTrace.IsTraceEnabled(typeof(RelayStreamEventsTraceFlag));
        protected bool                              ShowIO                  => ClassTrace.IsTraceEnabled(typeof(RelayStreamIOTraceFlag));
        protected bool                              ShowNotify              => ClassTrace.IsTraceEnabled(typeof(RelayStreamNotifyTraceFlag));

        /// <summary>
        /// Conditional on DEBUG, so calls and their argument expressions are removed from other
        /// builds.
        /// </summary>
        [Conditional("DEBUG")]
        protected void                              Trace(bool condition, string message)  { if (condition) Log.Create(LogSeverity.debug).WithHeader("[{0,-30}] {1}",this,message).Submit(); }

        [Conditional("DEBUG")]
        protected void                              Trace(bool condition, LogSeverity severity, string message)  { if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}",this,message).Submit(); }

        /// <summary>
        /// Leaving Writing notifies WritingCompleted handlers, whether the stream moves to Reading
        /// or Terminated on flush or to Final on dispose.
        /// </summary>
        protected override void                     OnStateChanged          (StateBase sold, StateBase snew) { if (sold is Writing) TriggerNotification(NotificationKind.WritingCompleted); }

        /// <summary>
        /// Called for both user and network writes. Initial becomes Writing, Writing stays as it
        /// is, and any later state rejects the write with InvalidOperationException.
        /// </summary>
        private void                                InitiateWriting         () {
            if (State is Initial) SetState(new Writing());
            else if (State is not Writing)
                throw new InvalidOperationException("E3967-04: write not allowed in state [" + State + "].");
        }

        /// <summary>
        /// The MemoryStream is disposed only if something has created it.
        /// </summary>
        protected override void                     OnEnterFinal            () { base.OnEnterFinal(); if (_buffer.IsValueCreated) _buffer.Value.Dispose(); }
        private void                                ProcessWrite            (StatefulWrite e) {
            // Stays false unless a user write is parked. A parked write keeps its caller waiting,
            // while every other path completes the event, passing along any exception.
            var processcompletion = false;
            Exception exception = null;
            try
            {
                InitiateWriting();

                if (e.IsUserRequest)
                {
                    // Only one user write may be pending at a time. The parked event itself may
                    // re-enter here when it is requeued after a read drains the buffer.
                    if (_userwrite != null && _userwrite != e)
                        throw new InvalidOperationException("E4045-01: another write operation is already pending.");

                    // Example with BufferSize 8192 and 3000 bytes unread: a 6000-byte write copies
                    // 5192 bytes and parks with 808 left. Those 808 bytes are copied when the
                    // requeued event runs after the reader empties the buffer.
                    if (!WriteSatisfyUser(e)) { _userwrite = e; processcompletion = true; }
                    else _userwrite = null;
                }
                else
                {
                    // Network-side writes append everything regardless of BufferSize and are
                    // counted as received bytes.
                    Buffer.Position = Buffer.Length;
                    Buffer.Write(e.Buffer,e.Offset,e.Count);
                    TotalBytesReceived += e.Count;
                }
                UpdateBufferCounters();

                // New data wakes a parked user read by queuing its event again.
                if (_userread != null && 0 < DataAvailable) QueueEvent(_userread);
            }
            catch (Exception ex) { exception = ex; }
            if (!processcompletion) CompleteWaitableEvent(e,exception);
        }

        /// <summary>
        /// Appends as much of a user write as is allowed and returns true when nothing is left.
        /// With ForSerializer the whole request is copied. Otherwise the copy is capped by
        /// BufferAvailable, which under spooling is always BufferSize, so each pass then copies at
        /// most BufferSize bytes.
        /// </summary>
        private bool WriteSatisfyUser(StatefulWrite e_)
        {
            int copycount;
            if (ForSerializer) { copycount = e_.Count; }
            else copycount = Math.Min(e_.Count,BufferAvailable);

            Buffer.Position = Buffer.Length;
            Buffer.Write(e_.Buffer,e_.Offset,copycount);
            // Consume reduces the event's remaining Count, so a parked write resumes with only its
            // remainder.
            e_.Consume(copycount);
            TotalBytesSent += copycount;

            return e_.Count == 0;
        }

        private void                                ProcessRead             (StatefulRead e) {
            var processcompletion = false;
            Exception exception = null;
            try
            {
                ReadCheckUserRequest(e);

                // The counters are refreshed after copying and before the end-of-stream checks
                // that depend on them.
                var datafound = ReadToBuffer(e);
                UpdateBufferCounters();

                // Terminated is entered only from Reading, after a flush, once the reader has
                // reached the end of the buffer.
                if (IsAllDataReceived) SetState(new Terminated());
                e.IsAtEndOfStream = IsTransmissionCompleted;

                // A user read that got no data before end of stream parks here. A network read
                // completes even when nothing was copied.
                if (e.IsUserRequest)
                    if (!datafound && !e.IsAtEndOfStream) { _userread = e; processcompletion = true; }
                    else _userread = null;

                // Once everything written so far has been consumed, the buffer is truncated and
                // the read position reset so the memory is reused. A parked user write is then
                // requeued into the freed space.
                if (datafound && DataAvailable == 0)
                {
                    ClearNotification(NotificationKind.DataAvailable);
                    Buffer.SetLength(0);
                    _readposition = 0;

                    if (_userwrite != null) QueueEvent(_userwrite);
                }
            }
            catch (Exception ex) { Log.Restraint("R5060-03: @ProcessRead:\n{0}",ex.ToSummaryString()); exception = ex; }
            if (!processcompletion) CompleteWaitableEvent(e, exception);
        }

        private void                                ReadCheckUserRequest    (StatefulRead e_) {
            // A second user read is rejected while one is parked; the parked event itself passes
            // when it is requeued.
            if (e_.IsUserRequest && (_userread != null) && (_userread != e_))
                throw new InvalidOperationException("E4044-11: another read operation is already pending.");
        }

        /// <summary>
        /// Copies min(requested, unread) bytes from _readposition and advances the position. For
        /// example, a 4096-byte read with 1000 bytes unread sets Result to 1000. Returns false when
        /// nothing was copied, leaving Result untouched.
        /// </summary>
        private bool                                ReadToBuffer            (StatefulRead e_) {
            bool datafound;
            var availabledata = DataAvailable;
            var count = Math.Min(e_.Count,availabledata);
            if (0 < count)
            {
                Buffer.Position = _readposition;
                e_.Result = Buffer.Read(e_.Buffer,e_.Offset,count);
                _readposition = Buffer.Position;
                datafound = true;
            }
            else datafound = false;
            return datafound;
        }

        private void                                ProcessFlush            (FlushEvent e_) {
            Exception t_exception = null;
            try {
                // A flush ends writing: with unread data the stream moves to Reading, and
                // otherwise it goes straight to Terminated. The DataAvailable notification and the
                // requeued user read then let readers see either the data or the end of stream. A
                // flush in any other state fails the flush event with InvalidOperationException.
                if (State is Initial || State is Writing) {
                    if (0 < DataAvailable) SetState(new Reading());
                    else SetState(new Terminated());

                    TriggerNotification(NotificationKind.DataAvailable,"ProcessFlush");
                    if (_userread != null) QueueEvent(_userread);
                } else
                    throw new InvalidOperationException("E3967-05: unexpected flush in state [" + State + "].");
            } catch (Exception ex) { t_exception = ex; }

            e_.Complete(t_exception);
        }

        /// <summary>
        /// On add, the handler is combined into its kind's slot, and a notification fires at once
        /// if the condition already holds, so a late subscriber is not left waiting. That trigger
        /// invokes the whole combined delegate, so earlier handlers of the same kind are called
        /// again. Removal only unsubscribes.
        /// </summary>
        private void                                ProcessRegisterHandler  (RegisterHandlerEvent e_) { if (!e_.Remove) ProcessAdd(); else ProcessRemove(); void ProcessAdd() { _notifyhandlers[(int)e_.Kind] += e_.Handler; switch (e_.Kind) {
            case NotificationKind.DataAvailable: if ((DataAvailable  > 0) || IsTransmissionCompleted)   TriggerNotification(NotificationKind.DataAvailable);   break;
            case NotificationKind.BufferAvailable: if ((BufferAvailable > 0) || IsSpoolingEnabled)        TriggerNotification(NotificationKind.BufferAvailable,"ProcessRegisterHandler"); break;
            // WritingCompleted counts as already reached in Reading, Terminated or Final, since
            // writing is no longer possible in those states.
            case NotificationKind.WritingCompleted: if (State is Reading || IsTransmissionCompleted)     TriggerNotification(NotificationKind.WritingCompleted); break;
        } } void ProcessRemove  () { _notifyhandlers[(int)e_.Kind] -= e_.Handler; } }

        /// <summary>
        /// Once set, the flag is never cleared in this class. From then on BufferAvailable reports
        /// the full BufferSize, and BufferAvailable handlers are notified.
        /// </summary>
        private void                                ProcessEnableSpooling   (EnableSpoolingEvent _) {
            IsSpoolingEnabled = true;
            TriggerNotification(NotificationKind.BufferAvailable,"ProcessEnableSpooling");
        }

        private void                                ProcessTrigger          (TriggerEvent e_) {
            // The delegate is read when the event is processed and handed to
            // DeferredCompletionWorker, which runs it with a null EventArgs.
            var handler = _notifyhandlers[(int)e_.Kind];
            if (handler != null) {
                DeferredCompletionWorker.Instance.QueueWork(()=>handler(this,null));
            }
        }

        /// <summary>
        /// A stream disposed before reaching Terminated is still forced into Final and logs a
        /// warning; disposing a stream that is already Final does nothing.
        /// </summary>
        private void                                ProcessDispose          (DisposeEvent _)          { if (State is Terminated) SetState(new Final()); else if (State is not Final) { Log.Warning("W4053-12: relay stream disposing in state [" + State + "].");  SetState(new Final()); } }

        // Read method for system callers that must not wait for received data.
        internal int                                NetworkRead(byte[] buffer, int offset, int count) {
            StatefulRead readevent = new(buffer,offset,count,false);
            // The event is not marked as a user request, so ProcessRead never parks it; with no
            // unread data it completes without copying anything.
            readevent = QueueEvent(readevent).WaitAndValidate();
            return readevent.Result;
        }

        /// <summary>
        /// A network-side write is appended in full regardless of BufferSize and counted in
        /// TotalBytesReceived. It fails once writing has ended.
        /// </summary>
        internal void                               NetworkWrite(byte[] buffer, int offset, int count) { QueueEvent(new StatefulWrite(buffer,offset,count,false)).WaitAndValidate(); }

        public void                                 EnableSpooling          () { if (!IsSpoolingEnabled) QueueEvent(new EnableSpoolingEvent()); }

        private void                                ClearNotification       (NotificationKind kind_) { var kind = (int)kind_; if (_notifytriggered[kind]) _notifytriggered[kind] = false; }
        /// <summary>
        /// Queues a TriggerEvent only when at least one handler is registered for the kind and the
        /// kind's triggered flag is unset.
        /// </summary>
        private void                                TriggerNotification     (NotificationKind kind_, string? origin=null) { var kind = (int)kind_; if (!_notifytriggered[kind] && _notifyhandlers[kind] != null) QueueEvent(new TriggerEvent(kind_)); }

//      This method must only be called as part of a larger atomic operation.
        private void                                UpdateBufferCounters    () {
            // Recomputes the unread and free byte counts from the buffer and fires edge
            // notifications: BufferAvailable when free space goes from zero to positive, and
            // DataAvailable when the unread count grows. For example, BufferSize 8192, buffer
            // length 10000 and read position 1000 give 9000 bytes unread and 0 free.
            var spoolready   = _bufferavailable == 0;
            var beforeavail  = _dataavailable;
            _dataavailable   = (int)(Buffer.Length - _readposition);
            _bufferavailable = _dataavailable < BufferSize ? BufferSize - _dataavailable : 0;
            if (spoolready   && 0 < _bufferavailable) TriggerNotification(NotificationKind.BufferAvailable);
            if (beforeavail  < _dataavailable)        TriggerNotification(NotificationKind.DataAvailable);
            if (_dataavailable == 0)                  ClearNotification(NotificationKind.DataAvailable);
        }

        /// <summary>
        /// Seeking, length and positioning are not supported; the stream is strictly sequential.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Flush only queues the event and returns without waiting, whereas FlushAsync returns the
        /// event's task so callers can await completion.
        /// </summary>
        public override void Flush() { QueueEvent(new FlushEvent()); }

        public override Task FlushAsync(CancellationToken cancellationToken) {
            return QueueEvent(new FlushEvent()).Task;
        }


        /// <summary>
        /// A blocking user read: it waits while no data is available and the stream has not ended,
        /// then returns the number of bytes copied.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => QueueEvent(new StatefulRead(buffer,offset,count,true)).WaitAndValidate().Result;

        /// <summary>
        /// The read event itself serves as the IAsyncResult. The callback receives it when the
        /// event completes, and EndRead waits on it.
        /// </summary>
        public override IAsyncResult BeginRead (byte[] buffer, int offset, int count, AsyncCallback? callback, object? state) {
            var readevent = new StatefulRead(buffer,offset,count,true);
            readevent.AsyncState = state;
            readevent.IsAsynchronous = true;
            readevent.OnComplete += (_,_) => callback?.Invoke(readevent);
            QueueEvent(readevent);
            return readevent;
        }

        public override int EndRead(IAsyncResult argument) {
            // Only events returned by BeginRead are accepted; WaitAndValidate waits for completion
            // before Result is read.
            if (argument is StatefulRead read) return read.WaitAndValidate().Result;
            else throw new ArgumentException("E4054-13: async-result argument was not accepted.");
        }

        /// <summary>
        /// A blocking user write: it returns only after every byte has been copied into the buffer,
        /// which may mean waiting for readers to drain it.
        /// </summary>
        public override void Write  (byte[] buffer, int offset, int count) { QueueEvent(new StatefulWrite(buffer,offset,count,true)).WaitAndValidate(); }


        /// <summary>
        /// Follows the same pattern as BeginRead; EndWrite waits until any parked remainder has
        /// also been written.
        /// </summary>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count,AsyncCallback? callback, object? state) {
            var writeevent = new StatefulWrite(buffer,offset,count,true);
            writeevent.AsyncState = state;
            writeevent.IsAsynchronous = true;
            writeevent.OnComplete += (_,_) => callback?.Invoke(writeevent);
            QueueEvent(writeevent);
            return writeevent;
        }

        public override void EndWrite(IAsyncResult argument) {
            if (argument is StatefulWrite write) write.WaitAndValidate();
            else throw new ArgumentException("E4054-14: async-result argument was not accepted.");
        }

        /// <summary>
        /// Limit on unread bytes before user writes are held back; the free count is derived from
        /// it on each counter update.
        /// </summary>
        public int                                  BufferSize                      = 8192;
        /// <summary>
        /// Under spooling, user writes see the full BufferSize as free regardless of how much data
        /// is unread.
        /// </summary>
        public int                                  BufferAvailable                 => IsSpoolingEnabled ? BufferSize                 : _bufferavailable;
        /// <summary>
        /// Reading stays allowed in Terminated so a reader can observe the end of stream.
        /// </summary>
        public override bool                        CanRead                         => State is Initial or Writing or Reading or Terminated;
        public override bool                        CanSeek                         => false;
        public override bool                        CanWrite                        => State is Initial or Writing;
        public int                                  DataAvailable                   => _dataavailable;
        public bool                                 ForSerializer                   { get; set; }
        public override long                        Length                          => throw new NotSupportedException();
        public override long                        Position                        { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// True once a flush has moved the stream to Reading and the reader has consumed the whole
        /// buffer.
        /// </summary>
        protected bool                              IsAllDataReceived               => State is Reading && _readposition == Buffer.Length;
        public bool                                 IsSpoolingEnabled               { get; private set; }
        /// <summary>
        /// Used to set IsAtEndOfStream on every processed read.
        /// </summary>
        public bool                                 IsTransmissionCompleted         => State is Terminated or Final;
        public bool                                 IsDataPending                   => 0 < DataAvailable;
        /// <summary>
        /// Counts bytes accepted from user writes, while TotalBytesReceived counts network-side
        /// writes.
        /// </summary>
        public long         TotalBytesSent                  { get; private set; }
        public long         TotalBytesReceived              { get; private set; }

        /// <summary>
        /// Subscriptions go through the event queue, so they are ordered with reads and writes and
        /// may fire immediately if their condition already holds.
        /// </summary>
        public event EventHandler OnWritingCompleted {
            add     => QueueEvent(new RegisterHandlerEvent(NotificationKind.WritingCompleted,value,false));
            remove  => QueueEvent(new RegisterHandlerEvent(NotificationKind.WritingCompleted,value,true));
        }
        public event EventHandler OnDataAvailable {
            add     => QueueEvent(new RegisterHandlerEvent(NotificationKind.DataAvailable,value,false));
            remove  => QueueEvent(new RegisterHandlerEvent(NotificationKind.DataAvailable,value,true));
        }
        public event EventHandler OnBufferAvailable {
            add     => QueueEvent(new RegisterHandlerEvent(NotificationKind.BufferAvailable,value,false));
            remove  => QueueEvent(new RegisterHandlerEvent(NotificationKind.BufferAvailable,value,true));
        }

        // State properties and internal events
        protected sealed class              Terminated                      : StateBase { public Terminated() {} }
        /// <summary>
        /// Values index _notifyhandlers and _notifytriggered. WritingCompleted must remain the last
        /// member because it sizes those arrays.
        /// </summary>
        protected enum                      NotificationKind                { DataAvailable, BufferAvailable, WritingCompleted }
        /// <summary>
        /// Shared payload for handler add and remove events: the kind, the delegate and whether to
        /// remove it.
        /// </summary>
        protected abstract class            EventHandlerEvent               : EventBase {
            public NotificationKind Kind;
            public EventHandler?    Handler;
            public bool             Remove;
            public override         string ToString ()              => base.ToString() + "(" + Kind + ")";
        }
        protected class                     RegisterHandlerEvent                    : EventHandlerEvent {
            public RegisterHandlerEvent     (NotificationKind kind, EventHandler? value, bool remove) {
                Kind    = kind;
                Handler = value;
                Remove  = remove;
            }
        }
        /// <summary>
        /// Queued by TriggerNotification; processing it invokes the handlers registered for Kind.
        /// </summary>
        private class                       TriggerEvent                    : EventBase {
            public readonly NotificationKind Kind;
            public TriggerEvent             (NotificationKind kind) { Kind = kind; }
        }
        protected class                     EnableSpoolingEvent             : EventBase { public EnableSpoolingEvent() { } }

        private bool[]                      _notifytriggered                ;
        private int                         _id                             = ++_idseed;

        private int                         _bufferavailable                ;
        private int                         _dataavailable                  ;
        /// <summary>
        /// Offset of the next unread byte; it is reset to 0 when the buffer is emptied.
        /// </summary>
        private long                        _readposition                   ;         // Read position.

        /// <summary>
        /// A parked user write waiting for free space; ProcessRead requeues it when the buffer
        /// empties.
        /// </summary>
        private StatefulWrite?               _userwrite                      ;
        /// <summary>
        /// A parked user read waiting for data; writes that add data and flushes requeue it.
        /// </summary>
        private StatefulRead? _userread                       ;
    }
}
