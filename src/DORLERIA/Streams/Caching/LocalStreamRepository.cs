#pragma warning disable 1591  // CS1591 not require XML doc comments.

using System;
using System.Threading;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Security.Streams;
using Common;
using DORLERIA.Streams.Data;
using DORLERIA.Repositories;

namespace DORLERIA.Streams.Caching
{
	/// <summary>
	/// An object that provides storage and serialization facilitites within the local stream repository.
	/// </summary>
	public class LocalStreamRepository : IStreamRepository, Abstract.ILocalStreamRepository
	{
		/// <summary>
		/// Source of instance IDs; incremented atomically so repositories built on different
		/// threads still get distinct IDs, starting at 1.
		/// </summary>
		private static int _seed;

		#region -- Diagnostic trace --

		protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIALocalStreamRepositoryTraceFlag));

		public override string ToString()
		{
			return GetType().Name + "(" + ID.ToString() + ")";
		}

		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
				Common.Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
				Trace(true, LogSeverity.debug, message, data);
		}

		protected void Check(bool condition, string message = null)
		{
			if (!condition)
				throw new ApplicationException(message ?? "M4312-04: LSR check error.");
		}

		#endregion

		#region -- Public Members --

		public int ID { get; }
		public string Location => ".";

		/// <summary>
		/// Gets the root directory of this local stream repository.
		/// </summary>
		public string LocalCacheDirectory { get; }

		/// <summary>
		/// Gets the physical storage directory for stream data.
		/// </summary>
		public string PhysicalLocation => LocalCacheDirectory;

		public LocalStreamRepository(string localdirectory)
		{
			// Interlocked keeps IDs unique without a lock; the ID only labels trace output through
			// ToString.
			ID = Interlocked.Increment(ref _seed);

			// A local cache directory cannot be created here because the file utility may not be registered yet.
			if (!Directory.Exists(localdirectory))
				throw new DirectoryNotFoundException("E4259-27: directory " + localdirectory.Quote() + " was not found.");

			// The directory is taken as given and not normalised; every cache path is built under
			// it by Path.Combine.
			LocalCacheDirectory = localdirectory;
			// One entry per interned StreamKey, so all callers asking for the same digest share
			// one LocalStreamEntry and its file state.
			_entries = new Dictionary<StreamKey, LocalStreamEntry>();

			Trace(Verbose, "M4374-09: LSR local directory is " + LocalCacheDirectory.Quote() + ".", Common.Log.GetStackTrace());
		}

		/// <summary>
		/// The parameter is ignored; reading goes straight to the cache file for the key.
		/// </summary>
		public Stream Get(byte[] streamkey, object parameter = null)
		{
			return ReadFile(streamkey);
		}

		/// <summary>
		/// True only if the cached file for this digest is present; asking creates an entry even
		/// when the file is absent.
		/// </summary>
		public bool Head(byte[] streamkey, object parameter = null)
		{
			return GetLocalStream(streamkey).Exists();
		}

		/// <summary>
		/// The returned key is the SHA-256 of the bytes written, so equal content always maps to
		/// the same cache file. The source stream is read from its current position to its end and
		/// is not disposed.
		/// </summary>
		public byte[] Put(Stream stream, object parameter = null)
		{
			string filename = GetTemporaryFile();

			// Copy stream content to a temporary file and at the same time, compute the storage key.
			byte[] key;
			// The key is only known once all bytes are hashed, so the content goes to a temporary
			// file first and is moved into place afterwards.
			using (var destination = new FileStream(filename, FileMode.Create))
			using (var digeststream = new SHA256DigestWriteStream(destination)) {
				stream.CopyTo(digeststream);
				// The digest is taken before the using blocks close; closing first would leave the
				// digest unread.
				key = digeststream.GetDigest();
			}

			// Relocate the file at the final location.
			this.InstallFile(key, filename);

			return key;
		}

		public CacheInstallResult InstallFile(byte[] streamkey, string filename)
		{
			return GetLocalStream(streamkey).InstallFile(filename);
		}

		public Task<CacheInstallResult> InstallFileAsync(byte[] streamkey, string filename)
		{
			var s = GetLocalStream(streamkey);
			return s.InstallFileAsync(filename);
		}

		/// <summary>
		/// Async form of Put that returns the install result instead of the key. The temporary file
		/// is deleted in every case, so InstallFileAsync must have copied or moved it before the
		/// finally block runs.
		/// </summary>
		public async Task<CacheInstallResult> InstallStreamAsync(Stream source)
		{
			// Copy the source stream to a temporary file, in the process compute the storage-key.

			var filename = GetTemporaryFile();
			try {
				byte[] digest;
				using (var file = System.IO.File.Open(filename, FileMode.Create))
				using (var stream = new SHA256DigestWriteStream(file)) {
					await source.CopyToAsync(stream);
					digest = stream.GetDigest();
				}

				// Relocate the file into the LSR.
				var s = GetLocalStream(digest);
				return await s.InstallFileAsync(filename);
			}
			finally {
				// File.Delete does nothing if the file is already gone, so this also holds when
				// the install moved the file away.
				File.Delete(filename);
			}
		}

		/// <summary>
		/// Fails the length check for any key that is not 32 bytes; it does not check that the file
		/// exists before opening it.
		/// </summary>
		public Stream ReadFile(byte[] streamkey)
		{
			var item = GetLocalStream(streamkey);
			return item.GetStream();
		}

		/// <summary>
		/// Obtains a unique temporary file. The name is derived from <c>Path.GetTemporaryFile</c>.
		/// </summary>
		public string GetTemporaryFile()
		{
			// Path.GetTempFileName creates a zero-byte file, so the name stays reserved until it
			// is deleted.
			var filename = Path.GetTempFileName();
			// Passing false turns this trace off; it is kept only for local debugging.
			Trace(false, "M4258-11: using temporary file " + filename.Quote() + ".", Log.GetStackTrace());
			return filename;
		}

		/// <summary>
		/// Returns false only when no entry exists; with createif left true the entry is always
		/// created, so the result in practice comes from Unload.
		/// </summary>
		public async Task<bool> Delete(byte[] streamkey)
		{
			var item = GetLocalStream(streamkey);
			if (item != null)
				return await item.Unload();
			return false;
		}

		/// <summary>
		/// Determines the storage sub-directory path segments for <paramref name="streamkey"/> within the LSR.
		/// </summary>
		/// <returns>Returns a list of path segments.</returns>
		internal string[] DeriveCacheDirectory(byte[] streamkey)
		{
			// Use base32, since we want it as compact as possible.
			string base32 = streamkey.ToBase32();
			// Two levels of two base32 characters each fan the files out over subfolders, giving
			// up to 32*32 folders per level. This needs at least 4 base32 characters, which a
			// 32-byte key gives.
			return new[] { "content", base32.Substring(0, 2), base32.Substring(2, 2) };
		}

		/// <summary>
		/// Obtains the streams local file name based on its digest. This does not check if the file exists in the LSR.
		/// </summary>
		/// <param name="streamkey">The content digest (ie: the streams storage key).</param>
		/// <returns>Returns the file name.</returns>
		internal string DeriveCacheFileName(byte[] streamkey)
		{
			var segments = new List<String> { LocalCacheDirectory };
			segments.AddRange(DeriveCacheDirectory(streamkey));
			// The file name repeats the full base32 digest, so the path alone identifies the
			// content without reading it.
			segments.Add(streamkey.ToBase32() + ".mob");
			return Path.Combine(segments.ToArray());
		}

		/// <summary>
		/// Only 256-bit keys are accepted. With createif false the method may return null.
		/// </summary>
		private LocalStreamEntry GetLocalStream(byte[] streamkey, bool createif = true)
		{
			Check(32 == streamkey.Length, "E4312-05: LSR requires 256-bit stream-key.");
			// Going through the manager makes every caller share one StreamKey object per digest,
			// which keeps dictionary lookups on that key consistent.
			var key = StreamKeyManager.LoadKey(streamkey);

			LocalStreamEntry s;
			// The lock guards only the map; work on the entry itself happens outside it.
			lock (_entries) {
				if (!_entries.TryGetValue(key, out s) && createif) {
					s = new LocalStreamEntry(this, key);
					_entries.Add(key, s);
				}
			}
			return s;
		}

		/// <summary>
		/// Removes the now-empty subfolders left after a file is deleted. It stops at the first
		/// folder it cannot delete, so a shared parent that still holds files is kept.
		/// </summary>
		internal void TryCleanupCacheDirectory(byte[] streamkey)
		{
			// Derive directory path segment.
			var s = DeriveCacheDirectory(streamkey);

			// To prune from the LSR, remove the directory only if empty. Walk backwards towwards the LSR root.
			for (int i = s.Length; 0 < i; i--)
				if (!TryCleanupCacheDirectory(s.Take(i)))
					break;
		}

		private bool TryCleanupCacheDirectory(IEnumerable<String> segments)
		{
			// Full path.
			string path = Path.Combine(segments.Prepend(LocalCacheDirectory).ToArray());

			Trace(Verbose, "M4917-06: try cleanup " + path.Quote() + " ...");

			try {
				// Silently fail to delete a non-empty directory.
				Directory.Delete(path);
				return true;
			}
			catch (Exception e) {
				Trace(Verbose, LogSeverity.warning, "W4916-06: LSR directory " + path.Quote() + " cleanup error: ", e);
				return false;
			}
		}

		#endregion

		#region -- Private Data --

		private readonly Dictionary<StreamKey, LocalStreamEntry> _entries;

		#endregion

	} // end CLASS LocalStreamRepository

/// <summary>
/// Per-stream cache of locators keyed by content offset; each offset gets one locator made lazily
/// by its factory.
/// </summary>
internal class LocatorCacheEntry
{
	public StreamKey Key { get; }
	public byte[] StreamKey => Key.Digest;

	#region -- Diagnostic trace --

	protected bool Verbose => false;

	public override string ToString()
	{
		return GetType().Name + "(" + StreamKey.To7String() + ")";
	}

	protected void Trace(bool condition, string message, params object[] data)
	{
		if (condition)
			Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
	}

	#endregion

	/// <summary>
	/// A thread-safe method that retrieves a cached stream locator using the stream-key and content-offset as query parameters.
	/// If the corresponding value in the cache is <c>null</c>, the factory method is called a single time (by <paramref name="contentoffset"/>) to initialize this value;
	/// afterwards, the initial value is always returned by this method (unless the DORLERIA locator cache is flushed).
	/// </summary>
	/// <param name="contentoffset">The content-offset of a raw stream corresponding to the locator.</param>
	/// <param name="factory">The factory method must return the single locator instance corresponding to the key.</param>
	/// <returns>Returns the locator instance corresponding to the request.</returns>
	public IStreamLocator ReadLocator(long contentoffset, Func<IStreamLocator> factory)
	{
		Entry entry;
		lock (_entries) {
			if (!_entries.TryGetValue(contentoffset, out entry)) {
				// The factory is wrapped in a Lazy and runs outside the lock, so a slow factory
				// does not block lookups for other offsets. Later callers for the same offset get
				// the first factory's result, and any later factory is ignored.
				entry = new Entry(() => CreateLocator(contentoffset, factory));
				_entries.Add(contentoffset, entry);

				Trace(Verbose, "M4291-29: DORLERIA locator " + StreamKey.To20String() + " added to locator cache.");
			}
		}
		// Lazy in its default thread-safe mode runs the factory at most once, even when several
		// threads ask at the same moment.
		return entry.Locator;
	}

	private IStreamLocator CreateLocator(long contentoffset, Func<IStreamLocator> factory)
	{
		var locator = factory();

		// Uses the locator before any null check, so the factory must not return null.
		Trace(Verbose, "M4300-10: locator cache loaded (" + StreamKey.To20String() + ", " + contentoffset + ") as [" + locator + "]:", locator.ToDebugString());

		return locator;
	}

	#region -- Private Members --

	private Dictionary<long, Entry> _entries;

	private class Entry
	{
		private readonly Lazy<IStreamLocator> _locator;

		public IStreamLocator Locator => _locator.Value;

		public Entry(Func<IStreamLocator> factory)
		{
			_locator = new Lazy<IStreamLocator>(factory);
		}
	}
	#endregion

	#region -- Construction --

	public LocatorCacheEntry(StreamKey key)
	{
		Key = key ?? throw new ArgumentNullException(nameof(key));
		_entries = new Dictionary<long, Entry>();
	}

	#endregion
} // end CLASS LocatorCacheEntry
}
