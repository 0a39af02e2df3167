/*
 * Base class for stream content. Each instance gets a process-wide id from a static counter and
 * keeps a set of pinning objects. When the last pin is removed, OnPinReleased is called. Content
 * is read through ContentSource, which derived classes assign, and the default digest is the
 * original digest that derived classes supply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Common;

namespace DORLERIA.Content.Streams
{
  public abstract class StreamContentBase : IStreamContent
  {
    /// <summary>
    /// The protected runtime identifier assigned to this content instance.
    /// </summary>
    /// <remarks>
    /// This identifier is for internal use by the DORLERIA system, and is typically asigned in a simple
    /// round-robin fashion, never repeating over the life of the process. 
    /// </remarks>
    public long ID { get; }

    public byte[] TransferDigest => null;

    public virtual bool IsAggregated => false;
    public virtual bool IsDynamic => false;
    public IDynamicContentSource ContentSource { get; protected set; }

    public int PinCount => _pinners.Count;
    public virtual object SelectedRepository => _selectedrepository;

    public StreamContentBase()
    {
      // Interlocked increment keeps ids unique across threads; the first instance gets 1.
      ID = System.Threading.Interlocked.Increment(ref _seed);
      _pinners = new HashSet<object>();
    }

    protected virtual bool Verbose => false;

    /// <summary>
    /// Calls to this method are removed from builds without DEBUG, so it can never log in release
    /// builds.
    /// </summary>
    [Conditional("DEBUG")]
    protected void Trace(string message)
    {
      if (Verbose)
      {
        Log.CreateDebug()
          .WithHeader("[{0,-30}] {1}", this, message)
          .WithStackTrace()
          .Submit();
      }
    }

    protected void Warning(bool condition, string message)
    {
      if (condition)
      {
        Log.Create(LogSeverity.warning)
          .WithHeader("[{0,-30}] {1}", this, message)
          .WithStackTrace()
          .Submit();
      }
    }

    public virtual void SetSelectedRepository(Object argument)
    {
      _selectedrepository = argument;
    }

    public virtual byte[] CalculateDigest() 
    {
      return OriginalDigest;
    }

    public virtual bool Pin(Object requestor)
    {
      bool rc;
      // A null requestor throws. Pinning is set-based, so pinning again with the same object
      // returns false and adds no extra count.
      requestor = requestor ?? throw new ArgumentNullException();
      lock (_pinners)
      {
        rc = _pinners.Add(requestor);
      }
      return rc;
    }

    public virtual bool UnPin(Object requestor)
    {
      bool rc;
      bool rd = false;
      requestor = requestor ?? throw new ArgumentNullException();
      lock (_pinners)
      {
        rc = _pinners.Remove(requestor);
        // OnPinReleased fires only when this call removed the last pin, and it runs after the lock
        // is released.
        if (rc && _pinners.Count == 0)
          rd = true;
      }
      if (rd)
        OnPinReleased();
      return rc;
    }

    public virtual Stream GetContent()
    {
      var cs = ContentSource;
      Stream rc;
      // Without a content source, reading content throws NotSupportedException.
      if (cs != null)
        rc = cs.OpenContent(this);
      else
        throw new NotSupportedException($"E4835-10: unable to retrieve content from [{this}], no content-source available.");
      return rc;
    }

    protected virtual void OnPinReleased()
    { }

    public abstract Byte[] OriginalDigest { get; }
    public abstract long? FileSize { get; }
    public abstract string Source { get;  }   

    private object _selectedrepository;
    private readonly HashSet<Object> _pinners;
    private static long _seed = 0;
  }
}
