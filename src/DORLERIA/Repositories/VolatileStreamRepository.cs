using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using DORLERIA.Content;
using DORLERIA.Streams;
using Common;

namespace DORLERIA.Repositories
{
	public class VolatileStreamRepository : IStreamRepository, IRepository, IStreamRepositoryStreamInfo, IStreamRepositoryEnumerable, IDisposable
	{
		readonly Dictionary<byte[], StreamEntry> _map;

		long _privatebytes;
		long _totalbytes;
		static int _seed;

		public VolatileStreamRepository()
		{
			this._map = new Dictionary<byte[], StreamEntry>(new ByteArrayComparer());
		}

		public virtual string Location => $"dorleria:volatile:" + this._index;

		public int NumberOfEntries => this._map.Count;
		public virtual long PrivateBytes => this._privatebytes;
		public virtual long TotalBytes => this._totalbytes;

		private object _lockobj = new object();
		private int _index = Interlocked.Increment(ref VolatileStreamRepository._seed);

		public override string ToString()
		{
			return this.GetType().Name + "(" + this._index + ")";
		}

		[Conditional("VERBOSE")]
		void Trace(string format, params object[] args)
		{
			Common.Log.Debug($"[{this}] " + format, args);
		}

		[Conditional("VERBOSE")]
		void TraceUtilization()
		{
			Log.CreateDebug().WithSeverity(LogSeverity.highlight).WithHeader("R3155-06: VSR [{0}] status {1:0.000000} {2:0.0000000}",
				this,
				1.0 * this._totalbytes / 1e6,
				1.0 * this._privatebytes / 1e6
				).Submit();
		}

		public virtual bool Head(byte[] digest, object p = null)
		{
			lock (this._lockobj)
				return this._map.ContainsKey(digest);
		}

		public virtual Stream Get(byte[] digest, object p = null)
		{
			if (p != null)
				throw new ArgumentException("E2465-13: volatile stream repository does not support GET parameter [" + p + "].");

			lock (this._lockobj)
			{
				StreamEntry q;

				if (this._map.TryGetValue(digest, out q))
					return q.GetStream();
			}

			return null;
		}

		public virtual byte[] Put(Stream stream, object p = null)
		{
			Stream u = new MemoryStream();
			stream.CopyTo(u);
			u.Position = 0;
			this._privatebytes += u.Length;
#if VERBOSE
			this.TraceUtilization();
#endif
			AdHocStreamContent x = new AdHocStreamContent(u, false);
			byte[] y;
			StreamEntry q = new DynamicStreamContentEntry(x);
			y = x.CalculateDigest();
			this.SetStream(y, q);
			return y;
		}

		public virtual long GetStreamLength(byte[] digest)
		{
			long q = -1;

			lock (this._lockobj)
			{
				StreamEntry u;

				if (this._map.TryGetValue(digest, out u))
					q = u.ContentLength;
			}

			return q;
		}

		#region IStreamRepositoryAugmented

		public void Purge()
		{
			this.DiscardAll();
		}

		#endregion

		#region IStreamRepositoryEnumerable

		public IEnumerable<byte[]> GetStreamDigests()
		{
			lock (this._lockobj)
				return this._map.Keys.ToList();
		}

		#endregion

		#region IDispose

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			this.DiscardAll();
		}

		#endregion

		#region Protected members

		protected void SetStream(byte[] digest, StreamEntry entry)
		{
			lock (this._lockobj)
				if (!this._map.ContainsKey(digest))
				{
					this._map.Add(digest, entry);
					this._totalbytes += entry.ContentLength;
#if VERBOSE
					this.TraceUtilization();
					this.Trace("total size {0} after adding {1} bytes", this._totalbytes, entry.ContentLength);
#endif
				}
		}

		#endregion

		#region Private members

		private void DiscardAll()
		{
			IEnumerable<StreamEntry> q;

			lock (this._lockobj)
			{
				q = this._map.Values.ToList();
				this._totalbytes -= q.Sum(e => e.ContentLength);
				this._map.Clear();
			}

			foreach (StreamEntry x in q)
				x.Dispose();
		}

		#endregion

		#region Entry types

		/// <summary>
		/// Describes an entry in the stream repository. Each entry maintains state
		/// that governs how its content is obtained and released. 
		/// </summary>
		protected abstract class StreamEntry : IDisposable
		{
			#region IDisposable

			public void Dispose()
			{
				this.Dispose(true);
				GC.SuppressFinalize(this);
			}

			protected virtual void Dispose(bool disposing)
			{
			}

			protected StreamEntry() { }

			#endregion

			public abstract long ContentLength { get; }
			public abstract Stream GetStream();
		}

		/// <summary>
		/// Describes an entry for a dynamic memory mapped multiplexing stream.
		/// </summary>
		protected class MultiplexSourceEntry : StreamEntry
		{
			public override long ContentLength { get; }

			#region Properties

			protected IMultiplexStreamSource Source { get; }

			#endregion

			public MultiplexSourceEntry(long contentlength, IMultiplexStreamSource source)
			{
				this.Source = source;
				this.ContentLength = contentlength;
			}

			#region Public overrides
			public override Stream GetStream()
			{
				return new MultiplexReadStream(this.Source);
			}

			#endregion
		}

		/// <summary>
		/// Describes an entry for a dynamic multiplexing stream.
		/// </summary>
		protected class DynamicStreamContentEntry : StreamEntry
		{
			#region Properties

			protected IDynamicStreamContent Source { get; }

			#endregion

			public override long ContentLength => this.Source.FileSize.GetValueOrDefault();

			public DynamicStreamContentEntry(IDynamicStreamContent mux)
			{
				(this.Source = mux).Pin(this);
			}

			#region Public overrides
			public override Stream GetStream()
			{
				return this.Source.GetContent();
			}

			protected override void Dispose(bool disposing)
			{
				this.Source.UnPin(this);
				base.Dispose(disposing);
			}

			#endregion
		}

		protected sealed class DefaultStreamEntry : DynamicStreamContentEntry
		{
			public override long ContentLength { get; }

			public DefaultStreamEntry(Stream source) : base(new AdHocStreamContent(source, false))
			{
				this.ContentLength = source.Length;
			}

			#region Public overrides

			public override string ToString()
			{
				return this.GetType().Name + "(" + this.Source + ")";
			}

			#endregion
		}

		#endregion
	}
}
