/*
 * Keeps one shared backup-file object per file name, matched case-insensitively, so repeated opens
 * of the same name return the same instance. OpenFile creates and registers the entry under the
 * cache lock, wiring its content source, sink and bindings to the stream repository when one is
 * given. It then awaits Open outside the lock on every call, including cache hits. CloseFile
 * evicts the entry only if it is still the cached instance and always disposes it; Unload empties
 * the cache and disposes every entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using DORLERIA;
using DRATAVEL.Replication.Data;

namespace DRATAVEL.Replication
{
    public static class BackupFileManager
    {
	private static bool Verbose
	{
	    get { return ClassTrace.IsTraceEnabled(typeof(BackupFileManager)); }
	}
	private static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
	{
	    if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}", nameof(BackupFileManager), message).WithData(data).Submit();
	}

	public static async Task<CUBE4711BackupFile> OpenFile(string filename, IStreamRepository lsr = null)
	{
	    CUBE4711BackupFile bup;

	    lock (_sfiles) {
		if (!_sfiles.TryGetValue(filename, out bup)) {
		    bup = new CUBE4711BackupFile();
		    _sfiles.Add(filename, bup);
		    // The repository is wired only when the entry is first created, so a later call for a
		    // cached name with a different repository keeps the first one's callbacks.
		    if (lsr != null) {
			bup.ContentSource = (ck => Task.FromResult<Stream>(lsr.Get(ck)));
			bup.ContentSink = ((ck, s) => BackupOperations.ImportContent(lsr, ck, s));
			bup.ContentBindings = (() => new ContentBindingRecord[]{ new ContentBindingRecord { MachineName = Environment.MachineName, URI = lsr.Location } });
		    }
		    Trace(Verbose, LogSeverity.network, "M4715-05: CUBE backup file " + filename.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " cached.");
		}
	    }

	    // Open runs outside the lock so a slow open does not block other callers, and it runs on
	    // cache hits as well as new entries.
	    await bup.Open(filename);

	    return bup;
	}
	
	public static void CloseFile(CUBE4711BackupFile bup)
	{
	    lock (_sfiles) {
		CUBE4711BackupFile currentBackup;
		if (_sfiles.TryGetValue(bup.FileName, out currentBackup)) {
		    // The reference check keeps a stale instance from evicting a newer object cached under
		    // the same name; the instance is disposed either way.
		    if (object.ReferenceEquals(bup, currentBackup)) _sfiles.Remove(bup.FileName);
		}
	    }

	    bup.Dispose();
	}

	public static void Unload()
	{
	    IEnumerable<CUBE4711BackupFile> backups;

	    lock (_sfiles) {
		// Snapshotting the values lets disposal run outside the lock, so a slow Dispose does not
		// block OpenFile or CloseFile.
		backups = _sfiles.Values.ToList();
		_sfiles.Clear();
	    }

	    foreach (CUBE4711BackupFile backup in backups)
		backup.Dispose();
	}
	/// <summary>
	/// Invariant case-insensitive keys make names that differ only in letter case share one cached
	/// object.
	/// </summary>
	private static Dictionary<string,CUBE4711BackupFile> _sfiles = new Dictionary<string,CUBE4711BackupFile>(StringComparer.InvariantCultureIgnoreCase);
    }
}
