/*
 * Implements an event-driven, state-machine stream that sits between a user and an encrypted
 * transport. User writes are queued as events and appended to a plaintext write buffer;
 * ProtectedRead then encrypts that buffer under a fresh IV onto a destination stream and empties
 * it. In the other direction, ProtectedWrite reads an IV and ciphertext from a source and decrypts
 * them into a read buffer. It then queues a notification so that a pending user read is completed
 * from that buffer. DataAvailable signals that plaintext is ready to encrypt and send, and
 * BufferAvailable that received data has been fully consumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Common.Stateful;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security.Abstract;

/// <summary>
/// Define the base class for a stream proceeded by protection operations.
/// </summary>
public abstract class ProtectedStream : StatefulStream
{
    /// <summary>
    /// Use as the base for construction the event type.
    /// </summary>
    private class UserWriteEvent : IoEventBase
    {
        /// <param name="buffer">data buffer</param>
        /// <param name="offset">position of data in buffer</param>
        /// <param name="count">length of data in buffer</param>
        /// <param name="callback">completion callback</param>
        /// <param name="state">completion callback state argument</param>
        public UserWriteEvent(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state) : base(buffer, offset, count, callback, state)
        {
            IsUserRequest = true;
        }
    }

    /// <summary>
    /// Use as the base for construction the event type.
    /// </summary>
    private class UserReadEvent : IoEventBase
    {
        /// <summary>
        /// The size of data provided to the buffer is returned in the completion event.
        /// </summary>
        public Int32 result;

        /// <param name="buffer">data buffer</param>
        /// <param name="offset">position of data in buffer</param>
        /// <param name="count">length of data in buffer</param>
        /// <param name="callback">completion callback</param>
        /// <param name="state">completion callback state argument</param>
        public UserReadEvent(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state) : base(buffer, offset, count, callback, state)
        {
            IsUserRequest = true;
        }
    }

    /// <summary>
    /// Used to notify the stream that read data is available.
    /// </summary>
    private class UserReadAvailable : EventBase
    {
    }

    /// <summary>
    /// Used to request stream closure
    /// </summary>
    private class CloseEvent : EventBase
    {
    }

    /// <summary>
    /// State of the stream when it will not accept any operations.
    /// </summary>
    private class Closing : StateBase
    {
    }

    /// <summary>
    /// Use for CRYPTO operations to recover from closed disposability and apply flush.
    /// </summary>
    private class CryptoStream(Stream stream, ICryptoTransform transform, CryptoStreamMode mode, Boolean leaveopen) : System.Security.Cryptography.CryptoStream(stream, transform, mode)
    {
        /// <summary>
        /// Both uses in this class pass true, so the wrapped destination or source stream outlives
        /// the cipher stream.
        /// </summary>
        private readonly Boolean _leaveopen = leaveopen;

        protected override void Dispose(Boolean disposing)
        {
            // Flushing the final block here writes the last padded block in write mode, so leaving
            // the using block is what completes the ciphertext.
            if (!HasFlushedFinalBlock)
            {
                FlushFinalBlock();
            }
            // The base constructor was given no leave-open flag; passing false when leaveopen is
            // set keeps the base from disposing the wrapped stream.
            base.Dispose(!_leaveopen);
        }
    }

    /// <summary>
    /// Plaintext from user writes waiting for ProtectedRead; every access locks the buffer object
    /// itself.
    /// </summary>
    private readonly MemoryStream _writebuffer;

    /// <summary>
    /// Decrypted plaintext appended by ProtectedWrite and consumed by user reads from _readpos; it
    /// is truncated only once fully read.
    /// </summary>
    private readonly MemoryStream _readbuffer;

    /// <summary>
    /// Deferring creation keeps the abstract CreateProtectionAlgorithm from being called while the
    /// base constructor runs.
    /// </summary>
    private readonly Lazy<SymmetricAlgorithm> _protalg;

    /// <summary>
    /// The single pending user read; a second read while this is set fails with
    /// InvalidOperationException.
    /// </summary>
    private UserReadEvent _readar = null;

    /// <summary>
    /// Offset in _readbuffer of the next byte not yet handed to a user read.
    /// </summary>
    private Int64 _readpos = 0;

    protected abstract SymmetricAlgorithm CreateProtectionAlgorithm();

    /// <summary>
    /// Supplies the IV that ProtectedRead writes in clear ahead of each ciphertext.
    /// </summary>
    protected abstract Byte[] CreateNextIV();

    /// <summary>
    /// Receives the BlockByteSize bytes read ahead of incoming ciphertext and returns the IV to
    /// decrypt with.
    /// </summary>
    protected abstract Byte[] ValidateIV(Byte[] argument);

    public String Tag { get; set; }

    public override Boolean CanRead => true;

    public override Boolean CanSeek => false;

    public override Boolean CanWrite => true;

    /// <summary>
    /// True once the read buffer has been emptied, which happens only after every decrypted byte
    /// has been read.
    /// </summary>
    public Boolean IsWriteProtectedBufferAvailable => _readbuffer.Length == 0L;

    public Boolean IsDataAvailable => 0 < _writebuffer.Length;

    public override Int64 Length => throw new NotSupportedException();

    public override Int64 Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    protected SymmetricAlgorithm ProtectionAlgorithm => _protalg.Value;

    /// <summary>
    /// Number of IV bytes ProtectedWrite reads before the ciphertext.
    /// </summary>
    protected Int32 BlockByteSize => 16;

    public event EventHandler DataAvailable;

    public event EventHandler BufferAvailable;

    public ProtectedStream()
    {
        Tag = ObjectNumberFactory.GetNextTag();

        _writebuffer = new MemoryStream();
        _readbuffer = new MemoryStream();
        _protalg = new Lazy<SymmetricAlgorithm>(() => CreateProtectionAlgorithm());

        // Each event type queued through QueueEvent is routed to the handler registered for it
        // here.
        AddHandler<UserWriteEvent>(ProcessUserWrite);
        AddHandler<UserReadEvent>(ProcessUserRead);
        AddHandler<UserReadAvailable>(ProcessReadAvailable);
        AddHandler<CloseEvent>(ProcessClose);

        AddHandler<DisposeEvent>(ProcessDispose);
    }

    public override String ToString()
    {
        return GetType().Name + "(" + Tag + ")";
    }

    /// <summary>
    /// Disables event logging for all instances
    /// </summary>
    protected override Boolean ShowEvents { get; } = false;

    /// <summary>
    /// Disables state logging for all instances
    /// </summary>
    protected override Boolean ShowState { get; } = false;

    /// <summary>
    /// Entering Closing fails any pending user read with ObjectDisposedException, so its caller is
    /// not left waiting.
    /// </summary>
    protected override void OnEnterState(StateBase snew)
    {
        if (snew is Closing)
        {
            if (_readar != null)
            {
                _readar.Complete(new ObjectDisposedException("W4045-13: protected stream closed.", innerException: null));
                _readar = null;
            }
        }
    }

    /// <summary>
    /// DataAvailable fires only on the change from empty to non-empty, so the transport gets one
    /// signal per batch and must drain with ProtectedRead. The write request completes at once,
    /// carrying any exception.
    /// </summary>
    private void ProcessUserWrite(UserWriteEvent e)
    {
        Boolean first;
        Exception ex = null;

        try
        {
            Initialize();

            lock (_writebuffer)
            {
                first = _writebuffer.Length == 0L;
                _writebuffer.Seek(0L, SeekOrigin.End);
                _writebuffer.Write(e.Buffer, e.Offset, e.Count);
            }

            if (first)
                DataAvailable?.Invoke(this, null);
        }
        catch (Exception ex1) { ex = ex1; }

        CompleteWaitableEvent(e, ex);
    }

    /// <summary>
    /// Stores the request as the pending read and tries to satisfy it at once. With no data
    /// buffered, it stays open until ProcessReadAvailable completes it or Closing fails it.
    /// </summary>
    private void ProcessUserRead(UserReadEvent e)
    {
        Boolean result = false;
        Exception ex = null;

        try
        {
            if (_readar != null)
                throw new InvalidOperationException("E4036-07: read already pending.");

            Initialize();

            _readar = e;

            UserReadTryComplete();

            result = true;
        }
        catch (Exception ex1)
        { ex = ex1; }

        // On success the request is left open for UserReadTryComplete to finish.
        if (!result)
            CompleteWaitableEvent(e, ex);
    }

    private void ProcessReadAvailable(UserReadAvailable e)
    {
        UserReadTryComplete();
    }

    /// <summary>
    /// Close on an untouched stream goes straight to Final; after any user read or write it enters
    /// Closing; repeats are ignored.
    /// </summary>
    private void ProcessClose(CloseEvent e)
    {
        if (State is Initial)
        {
            SetState(new Final());
        }
        else if (State is Writing)
        {
            SetState(new Closing());
        }
        else if (State is Closing || State is Final)
        {
            // ignore
        }
        else
        {
            ReportUnhandledEvent(e);
        }
    }

    /// <summary>
    /// Dispose from Closing reaches Final, while from any state other than Initial, Closing or
    /// Final it first moves to Closing.
    /// </summary>
    private void ProcessDispose(DisposeEvent e)
    {
        if (State is Initial)
        {
            SetState(new Final());
        }
        else if (State is Closing)
        {
            SetState(new Final());
        }
        else if (State is Final)
        {
            // ignore
        }
        else
        {
            SetState(new Closing());
        }
    }

    public override IAsyncResult BeginRead(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
    {
        UserReadEvent request = new(buffer, offset, count, callback, state);

        return QueueEvent(request);
    }

    /// <summary>
    /// Blocks until the read completes and returns the byte count, rethrowing the unwrapped inner
    /// exception of any reflection wrapper.
    /// </summary>
    public override Int32 EndRead(IAsyncResult ar)
    {
        try
        {
            if (ar is UserReadEvent request)
                return request.WaitAndValidate().result;

            throw new ArgumentException("E4036-08: argument was not a read request.");
        }
        catch (Exception ex)
        {
            throw ConvertException(ex).PreserveStackTrace();
        }
    }

    public override IAsyncResult BeginWrite(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
    {
        UserWriteEvent request = new(buffer, offset, count, callback, state);

        return QueueEvent(request);
    }

    public override void EndWrite(IAsyncResult ar)
    {
        if (ar is UserWriteEvent request)
        {
            request.WaitAndValidate();
        }
        else
        {
            throw new ArgumentException("E4036-08: argument was not a write request.");
        }
    }

    /// <summary>
    /// Close and Dispose only queue a CloseEvent; the state change happens later, when that event
    /// is processed.
    /// </summary>
    public override void Close()
    {
        QueueEvent(new CloseEvent());

        base.Close();
    }

    protected override void Dispose(Boolean disposing)
    {
        QueueEvent(new CloseEvent());

        base.Dispose(disposing);
    }

    /// <summary>
    /// Serves the pending read from _readpos. With 100 buffered bytes and 64-byte requests, the
    /// first call returns 64 and the next returns 36. A third call finds the buffer consumed,
    /// truncates it, resets _readpos and raises BufferAvailable, leaving that read pending.
    /// Completion and events run outside the lock.
    /// </summary>
    private void UserReadTryComplete()
    {
        Boolean bufferemptied = false;
        Boolean readcompleted = false;
        UserReadEvent request = _readar;

        if (request != null)
        {
            lock (_readbuffer)
            {
                if (_readpos < _readbuffer.Length)
                {
                    _readbuffer.Position = _readpos;

                    request.result = _readbuffer.Read(request.Buffer, request.Offset, request.Count);

                    _readpos = _readbuffer.Position;

                    _readar = null;

                    readcompleted = true;
                }
                else 
                if(0 < _readbuffer.Length)
                {
                    _readbuffer.SetLength(0L);

                    _readpos = 0L;

                    bufferemptied = true;
                }
            }

            if (readcompleted)
                CompleteWaitableEvent(request, null);

            if (bufferemptied)
                BufferAvailable?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Writes the IV in clear, then the ciphertext of the whole write buffer, so the receiver's
    /// ProtectedWrite can read the IV first. The buffer is emptied under the same lock, so user
    /// writes cannot slip in between.
    /// </summary>
    public void ProtectedRead(Stream destination)
    {
        lock (_writebuffer)
        {
            // Rewinds because each user write leaves the position at the end; CopyTo must send
            // everything written since the last drain.
            _writebuffer.Position = 0L;

            Byte[] key = ProtectionAlgorithm.Key;
            Byte[] IV = CreateNextIV();

            destination.Write(IV);

            using (ICryptoTransform transform = ProtectionAlgorithm.CreateEncryptor(key, IV))
            using (CryptoStream stream = new(destination, transform, CryptoStreamMode.Write, leaveopen: true))
            {
                _writebuffer.CopyTo(stream);
            }

            _writebuffer.SetLength(0L);
        }
    }

    /// <summary>
    /// Treats exactly `bytes` bytes of source as one frame of IV plus ciphertext. For example,
    /// bytes = 48 means a 16-byte IV followed by 32 bytes of ciphertext. The frame is decrypted and
    /// appended to the read buffer, then UserReadAvailable is queued to wake a pending read.
    /// </summary>
    public void ProtectedWrite(Stream source, Int32 bytes)
    {
        PartialReadStream input = new(source, bytes);

        using (input)
        {
            lock (_readbuffer)
            {
                // New plaintext goes after any unread data rather than over it.
                _readbuffer.Seek(0L, SeekOrigin.End);
                _ = _readbuffer.Position;

                Byte[] key = ProtectionAlgorithm.Key;
                Byte[] IV = ValidateIV(input.ReadBuffer(BlockByteSize));

                using (ICryptoTransform transform = ProtectionAlgorithm.CreateDecryptor(key, IV))
                using (CryptoStream stream = new(input, transform, CryptoStreamMode.Read, leaveopen: true))
                {
                    stream.CopyTo(_readbuffer);
                }
            }
        }

        // Positions source by the frame length rather than by what the cipher stream consumed,
        // keeping it aligned on the next frame; this needs a seekable source.
        source.Position = input.BasePosition + input.Length;

        QueueEvent(new UserReadAvailable());
    }

    /// <summary>
    /// Only the Begin/End asynchronous members work; synchronous Flush, Read, Seek, SetLength and
    /// Write all throw.
    /// </summary>
    public override void Flush()
    {
        throw new NotSupportedException();
    }

    public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
    {
        throw new NotSupportedException();
    }

    public override Int64 Seek(Int64 offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(Int64 value)
    {
        throw new NotSupportedException();
    }

    public override void Write(Byte[] buffer, Int32 offset, Int32 count)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The first user read or write moves Initial to Writing, which is how ProcessClose tells a
    /// used stream from an untouched one.
    /// </summary>
    private void Initialize()
    {
        if (State is Initial)
        {
            SetState(new Writing());
        }
    }

    /// <summary>
    /// Unwraps one level of TargetInvocationException so EndRead callers see the underlying error.
    /// </summary>
    private Exception ConvertException(Exception ex)
    {
        if (ex is TargetInvocationException tie)
        {
            if (tie.InnerException is Exception iex)
            {
                ex = iex;
            }
        }
        return ex;
    }
}
