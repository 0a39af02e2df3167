/*
 * Keeps one process-wide table from digest bytes to a single StreamKey object per digest, so
 * repeated lookups of the same digest return the same key instance, and lets callers hang at most
 * one object of each type on that key. All the static members go through the lazily built
 * Instance. The table is guarded by locking the dictionary, while each entry locks its own
 * attachment map. Clear empties the table; afterwards a lookup creates a fresh key, and earlier
 * attachments can no longer be reached through the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Security.Streams;

namespace DORLERIA.Streams.Caching
{
	/// <summary>
	/// The stream-key manager comprises a repository of stream-key instances;
	/// each instance resolves to a single <c>StreamKey</c> object within the live environment.
	/// </summary>
	public class StreamKeyManager
	{
		protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.StreamKeyManagerTraceFlag));

		protected static void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
				Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", "StreamKeyManager", message).WithData(data).Submit();
		}

		protected static void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
				Common.Log.CreateWarning().WithHeader("[{0,-30}] {1}", "StreamKeyManager", message).WithData(data).Submit();
		}

		public static void Clear()
		{
			Instance.ClearAll();
		}

		#region -- Singleton Pattern --

		private StreamKeyManager()
		{
			_smap = new Dictionary<byte[], StreamEntry>(new ByteArrayComparer());
		}

		public static StreamKeyManager Instance => _instance.Value;

		/// <summary>
		/// Lazy with its default thread-safe mode runs the constructor once, on first access to
		/// Instance.
		/// </summary>
		private static readonly Lazy<StreamKeyManager> _instance = new Lazy<StreamKeyManager>(() => new StreamKeyManager());

		#endregion

		#region -- Public Members --

		public static StreamKey LoadKey(byte[] digest)
		{
			return Instance.GetEntry(digest);
		}

		/// <summary>
		/// Returns the array stored inside the entry, so callers can share one copy per digest; a
		/// null digest gives null.
		/// </summary>
		public static byte[] Intern(byte[] digest)
		{
			return digest == null ? null : Instance.GetEntry(digest).Digest;
		}

		/// <summary>
		/// Creates the entry when it is missing, then returns the existing attachment of type T or,
		/// when reuse is false, replaces it with a fresh one from the factory.
		/// </summary>
		public static T Attach<T>(byte[] digest, Func<StreamKey, T> factory, bool reuse = true)
		{
			T result = default(T);
			var e = Instance.GetEntry(digest);
			if (e != null)
				result = e.Attach(factory, reuse);
			return result;
		}

		/// <summary>
		/// Unlike Attach, this never creates an entry; it returns null both for an unknown digest
		/// and for an entry without a T attachment.
		/// </summary>
		public static T Query<T>(byte[] digest) where T : class
		{
			var e = Instance.GetEntry(digest, createif: false);
			if (e == null)
				return null;

			return e.Query<T>();
		}

		public IEnumerable<T> GetAttached<T>() where T : class
		{
			lock (_smap) {
				// ToList materialises the result while the lock is still held; entries lacking a T
				// attachment yield null, which OfType then drops.
				return _smap
					.Select(p => p.Value.Query<T>())
					.OfType<T>()
					.ToList();
			}
		}

		public bool Detach<T>(byte[] digest)
		{
			bool result = false;
			var e = GetEntry(digest, false);
			if (e != null)
				result = e.Detach<T>();
			return result;
		}

		#endregion

		#region -- Private Members --

		private StreamEntry GetEntry(byte[] digest, bool createif = true)
		{
			StreamEntry s;
			lock (_smap) {
				if (!_smap.TryGetValue(digest, out s) && createif) {
					// The copy, not the caller's array, becomes the dictionary key and the entry's
					// Digest, so later changes to the caller's array cannot alter a stored key.
					digest = CloneDigest(digest);
					s = new StreamEntry(digest);
					_smap.Add(digest, s);

					Trace(Verbose, "M4258-23: stream-key " + digest.ToBase32() + " inserted.");
				}
			}
			// Reached only when createif is false and the digest is absent.
			if (null == s)
				Warning(Verbose, "M4436-12: stream-key " + digest.ToBase32() + " not found.");
			return s;
		}

		private byte[] CloneDigest(byte[] digest)
		{
			var result = new byte[digest.Length];
			Array.Copy(digest, result, result.Length);
			return result;
		}

		private void ClearAll()
		{
			lock (_smap) {
				_smap.Clear();
			}
		}

		private readonly Dictionary<byte[], StreamEntry> _smap;

		#endregion

		/// <summary>
		/// Entries of the stream-key manager.
		/// </summary>
		private class StreamEntry : StreamKey
		{
			protected object SyncRoot { get; }
			public override byte[] Digest { get; }

			private Dictionary<Type, Object> Attachments { get; }

			public StreamEntry(byte[] digest)
			{
				Digest = digest;
				Attachments = new Dictionary<Type, Object>();
			}

			public T Attach<T>(Func<StreamKey, T> factory, bool reuse)
			{
				T result;

				var type = typeof(T);
				lock (Attachments) {
					if (!Attachments.TryGetValue(type, out var o)) {
						// The factory runs inside the lock, so other threads attaching to or
						// querying this entry wait for it to finish. For example, the first
						// Attach<T> calls the factory and stores its result; a second call with
						// reuse returns that stored object, and a call without reuse calls the
						// factory again and overwrites it.
						result = factory(this);
						Attachments.Add(type, result);
					}
					else {
						if (!reuse) {
							result = factory(this);
							Attachments[type] = result;
						}
						else
							result = (T)o;
					}
				}
				return result;
			}

			public T Query<T>()
			{
				T result = default(T);

				lock (Attachments) {
					if (Attachments.TryGetValue(typeof(T), out Object o))
						result = (T)o;
				}
				return result;
			}

			public bool Detach<T>()
			{
				var type = typeof(T);
				lock (Attachments) {
					return Attachments.Remove(type);
				}
			}
		}
	}
}
