/*
 * Stress-tests a TCP echo server by sending random chunks, reading the echo back and comparing it
 * with what was sent. Mismatching stretches are logged, and a verified byte count is printed as it
 * runs. Work runs as queued events on a state machine. Start enters Starting, which begins the
 * connect. A completed connect enters Ready, which starts reading and sends the first chunk. Each
 * completed read verifies bytes, queues a new chunk once everything sent is verified, and starts
 * the next read. LimitOfBytes or end of stream terminates the run, and errors enter Failed.
 */
using Common;
using Common.Buffering;
using Common.Stateful;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace BRIVOTEC.Utilities
{
    public class EchoStress : StatefulObject, IDisposable
    {
        public IPEndPoint Destination { get; set; }

        protected TcpClient TCP { get; }
        protected Stream IO => TCP.GetStream();
        protected BufferPool BP => BufferPool.Instance;

        protected Random R { get; }

        /// <summary>
        /// Holds generated bytes. Those before _checkpos are verified, those up to _readpos have
        /// been written to the socket, and the rest still await writing.
        /// </summary>
        private readonly MemoryStream _buffer;
        private long _readpos;
        private long _checkpos;
        /// <summary>
        /// Counts all compared bytes over the whole run and, unlike the two positions, is never
        /// reset.
        /// </summary>
        private long _verified;

        /// <summary>
        /// Non-null while a read or write is pending. The null checks keep each to one outstanding
        /// call.
        /// </summary>
        private IAsyncResult _readar;
        private IAsyncResult _writear;

        /// <summary>
        /// True inside a run of mismatching bytes, so each glitch is logged once where it starts
        /// and once where matching resumes, even across reads.
        /// </summary>
        private bool _glitching;

        /// <summary>
        /// Checked only when all sent bytes are verified. The total can therefore pass it by less
        /// than one chunk.
        /// </summary>
        public long LimitOfBytes { get; set; }

        public event EventHandler OnTerminated;

        public EchoStress()
        {
            R = new Random();
            TCP = new TcpClient();
            _buffer = new MemoryStream();
            LimitOfBytes = long.MaxValue;

            AddHandler<StartEvent>(ProcessStart);
            AddHandler<ConnectedEvent>(ProcessConnected);
            AddHandler<ReadStart>(ProcessReadStart);
            AddHandler<ReadComplete>(ProcessReadComplete);
            AddHandler<BucketEvent>(ProcessBucket);
            AddHandler<BufferToSocket>(ProcessBufferToSocket);
            AddHandler<WriteComplete>(ProcessWriteComplete);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<TerminateEvent>(ProcessTerminate);
            AddHandler<DisposeEvent>(ProcessDispose);
        }

        protected override bool ShowState => false;

        protected override bool ShowEvents => false;

        #region Debug

        public override string ToString() => GetType().Name + "(" + new object[] { _checkpos, _readpos, _buffer.Length }.ToSeparatorList() + ")";

        [Conditional("VERBOSE")]
        protected void Trace(string message) => Log.Create(LogSeverity.highlight).WithHeader("[{0,-30}] {1}", nameof(EchoStress), message).Submit();

        private void TracePositions()
        {
        }

        /// <summary>
        /// Scales by powers of 1000; for example, 2,500,000 verified bytes print "2.50 MB". A
        /// carriage return overwrites the line while running, and the final call ends with a
        /// newline.
        /// </summary>
        private void PrintStatus(bool final = false)
        {
            var value = (double)_verified;
            string unit;
            if (value < 1000) { unit = "bytes"; }
            else if (value < 1000000) { unit = "kB"; value /= 1000;  }
            else if (value < 1000000000) { unit = "MB"; value /= 1000000; }
            else { unit = "GB"; value /= 1000000000; }
            Console.Write("echo " + (value.ToString("0.00") + " " + unit).PadLeft(16) + (final ? ".           \n" : " ...        \r"));
        }
        #endregion Debug

        #region Control

        /// <summary>
        /// Disposal is routed through the event queue, so the move to Final is handled like any
        /// other event.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            QueueEvent<DisposeEvent>(new DisposeEvent());
            base.Dispose(disposing);
        }
        public void Start() => QueueEvent<StartEvent>(new StartEvent());

        #endregion Control

        #region Event

        /// <summary>
        /// Entering a state drives the side effects. Starting begins the connect, and Ready starts
        /// reading and queues the first chunk. Terminated closes the socket, prints the final count
        /// and raises OnTerminated.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (State is Starting)
            {
                ConnectBegin();
            }
            else
                if (State is Ready)
                {
                    QueueEvent<ReadStart>(new ReadStart());
                    QueueEvent<BucketEvent>(CreateBucket());
                }
                else
                    if (State is Terminated)
                    {
                        Disconnect();
                        PrintStatus(true);
                        OnTerminated?.Invoke(this, null);
                    }
        }

        #endregion Event

        #region Transition

        private void ProcessStart(StartEvent e)
        {
            if (State is Initial)
                SetState(new Starting());
        }

        /// <summary>
        /// EndConnect failures become ErrorEvents, and only an instance still in Starting moves to
        /// Ready.
        /// </summary>
        private void ProcessConnected(ConnectedEvent e)
        {
            try
            {
                TCP.EndConnect(e.AR);
                if (State is Starting)
                    SetState(new Ready());
            }
            catch (Exception ex)
            {
                QueueEvent<ErrorEvent>(new ErrorEvent(ex));
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            Log.CreateWarning()
                .WithHeader($"W4052-20: ECHOSTRESS in state [{State}] error:\n{e.Error.ToSummaryString()}")
                .Submit();
            if (State is not Failed)
                SetState(new Failed());
        }


        private void ProcessReadStart(ReadStart e)
        {
            // Starts a read only in Ready and only when none is pending. The pooled 4096-byte
            // buffer travels as the async state and is released in ProcessReadComplete.
            if (_readar is null && State is Ready)
            {
                var b = BP.Allocate(4096, "M4054-09-echo-stress-read");
                _readar = IO.BeginRead(b, 0, b.Length, (ar) => QueueEvent<ReadComplete>(new ReadComplete(ar)), b);
            }
        }

        private void ProcessReadComplete(ReadComplete e)
        {
            var b = e.AR.AsyncState as byte[];
            try
            {
                _readar = null;
                e.Count = IO.EndRead(e.AR);
                if (e.Count == 0)
                {
                    // The server closed its side; no more echoed data will arrive.
                    BP.Release(b);
                    QueueEvent<TerminateEvent>(new TerminateEvent());
                    return;
                }
                // Compares the arrived bytes with the sent bytes from _checkpos on. For example,
                // with _checkpos 100 and 300 bytes arriving, buffer bytes 100 to 399 are compared
                // with read bytes 0 to 299.
                _buffer.Position = _checkpos;
                var b2 = new byte[e.Count];
                for (int n = _buffer.Read(b2, 0, e.Count), i = 0; i < n; i++)
                    if (b2[i] != b[i])
                    {
                        if (!_glitching)
                        {
                            _glitching = true;
                            // _verified plus i is the offset of the byte within the whole stream.
                            Log.Pimp($"R4054-05: GLITCH @{_verified+i}:");
                        }
                    }
                    else
                        if (_glitching)
                        {
                            _glitching = false;
                            Log.Highlight($"R4054-07: GLITCH @{_verified + i}");
                        }

                BP.Release(b);

                _checkpos += e.Count;
                _verified += e.Count;
                PrintStatus();
                // Resets the buffer only when everything generated has been both written and
                // verified, which keeps it from growing over a long run.
                ClearBuffer();
                // A new chunk is generated only after all sent bytes are verified, so one chunk is
                // in flight at a time.
                if ((_checkpos == _buffer.Length) && (State is Ready))
                {
                    if (_verified < LimitOfBytes)
                        QueueEvent<BucketEvent>(CreateBucket());
                    else
                        QueueEvent<TerminateEvent>(new TerminateEvent());
                }

                // Rearms the read after each completion while still in Ready.
                if (State is Ready)
                    QueueEvent<ReadStart>(new ReadStart());
            }
            catch (Exception ex)
            {
                QueueEvent<ErrorEvent>(new ErrorEvent(ex));
            }

        }

        /// <summary>
        /// Appends e.Count random bytes after the existing content and requests that they be
        /// written.
        /// </summary>
        private void ProcessBucket(BucketEvent e)
        {
            _buffer.Position = _buffer.Length;
            var bytes = new byte[e.Count];
            R.NextBytes(bytes);
            _buffer.Write(bytes);
            QueueEvent<BufferToSocket>(new BufferToSocket());
        }

        private void ProcessBufferToSocket(BufferToSocket e) => WriteFlush();

        /// <summary>
        /// Advances the written position by the count captured when the write began and resets the
        /// buffer if everything is also verified. It then writes anything still unwritten. The
        /// pooled buffer is released even when EndWrite throws.
        /// </summary>
        private void ProcessWriteComplete(WriteComplete e)
        {
            var buffer = e.AR.AsyncState as byte[];
            try
            {
                _writear = null;
                IO.EndWrite(e.AR);
                _readpos += e.Count;
                ClearBuffer();
                WriteFlush();
            }
            catch (Exception ex)
            {
                QueueEvent<ErrorEvent>(new ErrorEvent(ex));
            }
            finally
            {
                BP.Release(buffer);
            }
        }

        private void ProcessTerminate(TerminateEvent e)
        {
            if (State is Ready)
                SetState(new Terminated());
        }

        /// <summary>
        /// Moves to Final from any other state and then completes the waitable event.
        /// </summary>
        private void ProcessDispose(DisposeEvent e)
        {
            if (State is Final == false)
                SetState(new Final());
            e.Complete(null);
        }
        #endregion Transition

        #region Parpam.

        private void ConnectBegin()
        {
            // The connect completes on the callback and is queued as a ConnectedEvent, so
            // EndConnect runs in the event handler.
            TCP.BeginConnect(Destination.Address, Destination.Port, (ar) => QueueEvent<ConnectedEvent>(new ConnectedEvent(ar)), null);
        }

        private void Disconnect()
        {
            TCP.Close();
        }

        /// <summary>
        /// The upper bound of Random.Next is exclusive, so chunks hold 1 to 4998 bytes.
        /// </summary>
        private BucketEvent CreateBucket() => new BucketEvent { Count = R.Next(1, 4999) };

        private void ClearBuffer()
        {
            if ((_readpos == _checkpos) && (_checkpos == _buffer.Length))
            {
                _readpos = 0;
                _checkpos = 0;
                _buffer.SetLength(0);
            }
        }

        /// <summary>
        /// Writes everything from _readpos to the end of the buffer in one call, using a pooled
        /// copy. It does nothing while a write is pending or when nothing is left. The count handed
        /// to WriteComplete is the number of bytes actually copied.
        /// </summary>
        private void WriteFlush()
        {
            if ((_writear is null) && (_readpos < _buffer.Length))
            {
                var count = (int)(_buffer.Length - _readpos);
                var buffer = BP.Allocate(count, "M4054-10");
                _buffer.Position = _readpos;
                count = _buffer.Read(buffer, 0, count);
                _writear = IO.BeginWrite(buffer, 0, count, (ar) => QueueEvent<WriteComplete>(new WriteComplete(ar, count)), buffer);
            }
        }

        #endregion Parpam.

        #region Nested class

        private class Starting : StateBase { }
        private class Ready : StateBase { }
        private class Failed : StateBase { }
        private class Terminated : StateBase { }

        private class StartEvent : EventBase { }
        private class ConnectedEvent : EventBase
        {
            public readonly IAsyncResult AR;
            public ConnectedEvent(IAsyncResult ar) => AR = ar;
        }
        private class BucketEvent : EventBase
        {
            public int Count;
        }
        private class BufferToSocket : EventBase { }
        private class WriteComplete : EventBase
        {
            public readonly IAsyncResult AR;
            public readonly int Count;

            public WriteComplete(IAsyncResult ar, int count)
            {
                AR = ar;
                Count = count;
            }
        }

        private class ReadStart : EventBase { }

        /// <summary>
        /// Count is set by the handler from EndRead.
        /// </summary>
        private class ReadComplete : EventBase
        {
            public readonly IAsyncResult AR;
            public int Count;

            public ReadComplete(IAsyncResult ar) => AR = ar;
        }
        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error) => Error = error;
        }

        private class TerminateEvent : EventBase { }
        private class DisposeEvent : WaitableEventBase { }

        #endregion Nested class
    }
}
