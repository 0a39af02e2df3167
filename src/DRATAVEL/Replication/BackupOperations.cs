/*
 * Backs up a repository's replication stream into a backup file and restores the file back into a
 * repository. Backup pages through the replication reader, starting after the file's last recorded
 * timestamp, and writes each batch to the file until a batch carries an effective trailer. Restore
 * loads every record from the file and passes them to the replication writer in a single call.
 * TraceDumpToFile runs a similar read loop into a text file. When a stream repository is supplied,
 * backup pulls content from it and restore imports content into it through ImportContent.
 */
using System;
using System.IO;
using System.Data;
using System.Threading.Tasks;
using Common;
using DORLERIA;
using DRATAVEL.Diagnostics;
using DRATAVEL.Replication.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Security;

#nullable enable annotations

namespace DRATAVEL.Replication
{
    /// <summary>Specifies an API to backup or restore a CUBE repository.</summary>
    public class BackupOperations
    {
	public delegate IDbConnection ConnectionSource();
	public static bool ShowDetails
	{
	    get { return ClassTrace.IsTraceEnabled(typeof(CUBEBackupDetailsTraceFlag)); }
	}
	public static bool Verbose
	{
	    get { return ClassTrace.IsTraceEnabled(typeof(BackupOperations)) || ClassTrace.IsTraceEnabled(typeof(CUBEBackupVerboseTraceFlag)); }
	}
	private static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
	{
	    if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}", nameof(BackupOperations), message).WithData(data).Submit();
	}

	/// <summary>
	/// A maxcount of 0 is passed through as MaxCount unchanged. The loop ends on an effective
	/// trailer or on a batch with no records.
	/// </summary>
	public static void TraceDumpToFile(Func<IDbConnection> cs, string dumpfilename, int maxcount = 0)
	{
	    using (StreamWriter writer = new StreamWriter(dumpfilename)) {
		DateTime lastRTS = default;

		CUBE4456ReplicationReader reader = new CUBE4456ReplicationReader(cs);
		ReplicationReadParameters prp = new ReplicationReadParameters();
		prp.MaxCount = maxcount;

		DateTime laggedRTS = default;

		ReplicationReadResult rrr;
		int after = 0;

		while (true) {
		    prp.RID = after;
		    // Unlike Backup, each request moves the time window forward to the previous batch's
		    // trailer LastRTS and also advances the RID cursor.
		    prp.RTSAfter = laggedRTS;
		    rrr = reader.ReplicationRead(prp);

		    after = rrr.RID;
		    laggedRTS = rrr.Trailer.LastRTS;

		    Trace(ShowDetails, LogSeverity.debug, "M5131-03: backup " + rrr.Records.Count.ToString() + " records after " + laggedRTS.ToString("O") + " up to " + rrr.RTS.ToString("O") + " rid " + prp.RID.ToString() + " .. " + rrr.RID.ToString() + ":", ObjectDebugFormatter.ToDebugString(rrr));
		    writer.WriteLine("----- " + laggedRTS.ToString("O") + " " + prp.RID.ToString() + " .. " + rrr.RID.ToString());
		    if (rrr.Header.IsEffective) writer.WriteLine(rrr.Header.ToDebugString());
		    foreach (ReplicationRecord r in rrr.Records) writer.WriteLine(r.ToDebugString());

		    if (rrr.Trailer.IsEffective) {
			// Before it is written, the final trailer's LastRTS is replaced with the LastRTS of
			// the preceding non-final batch. It stays default if the first batch is already final.
			rrr.Trailer.LastRTS = lastRTS;
			writer.WriteLine(rrr.Trailer.ToDebugString());

			break;
		    } else {
			lastRTS = rrr.Trailer.LastRTS;
		    }

		    // An empty batch also stops the dump, so the loop ends even when no effective trailer
		    // arrives.
		    if (rrr.Records.Count <= 0) break;
		}
	    }
	}

	public static async Task Backup(Func<IDbConnection> cs, string filename, IStreamRepository? lsr = null, int? maxcount = null)
	{
	    using CUBE4711BackupFile bup = new CUBE4711BackupFile();

	    if (lsr != null) {
		// Content is included only when a repository is available to serve it through
		// ContentSource.
		bup.IncludeContent = true;
		bup.ContentSource = (ck => Task.FromResult<Stream>(lsr.Get(ck)));
	    }

	    await bup.Open(filename);

	    await Backup(cs, bup, maxcount);
	}

	public static async Task Backup(Func<IDbConnection> cs, IStorageBackupFile bfile, int? maxcount = null)
	{
	    // The cast throws InvalidCastException for any other IStorageBackupFile implementation.
	    CUBE4711BackupFile bup = (CUBE4711BackupFile) bfile;
	    bool finaltrailer = false;
	    int count = 0;

	    CUBE4456ReplicationReader reader = new CUBE4456ReplicationReader(cs);
	    ReplicationReadParameters prp = new ReplicationReadParameters();
	    prp.MaxCount = maxcount.HasValue ? maxcount.Value : 0;
	    // Starting after the file's LastRTS lets a backup into an existing file continue from
	    // where it stopped. RTSAfter then stays fixed, and paging moves only through RID.
	    prp.RTSAfter = bup.LastRTS;

	    DateTime lastRTS = prp.RTSAfter;

	    ReplicationReadResult rrr;
	    while (!finaltrailer) {
		rrr = reader.ReplicationRead(prp);
		if (rrr.Trailer.IsEffective) {
		    // The final trailer is stamped with the LastRTS of the previous batch. For example, if
		    // the file starts at T0, batch 1 is non-final with LastRTS T1, and batch 2 is final,
		    // batch 2 is written with LastRTS T1. If the first batch is final, it gets T0.
		    rrr.Trailer.LastRTS = lastRTS;
		    finaltrailer = true;
		} else {
		    lastRTS = rrr.Trailer.LastRTS;
		}		

		Trace(ShowDetails, LogSeverity.highlight, "M5127-15: backup " + rrr.Records.Count.ToString() + " records after " + prp.RTSAfter.ToString("O") + " (" + rrr.Header.AfterRTS.ToString("O") + ", " + prp.RID.ToString() + ", " + rrr.RID.ToString() + ") up to " + rrr.Trailer.LastRTS.ToString("O") + ":", ObjectDebugFormatter.ToDebugString(rrr));

		await bup.Write(rrr);
		count += rrr.Records.Count;
		// The trailer's RID becomes the cursor for the next read. This loop ends only when a
		// trailer is effective.
		prp.RID = rrr.RID;
	    }

	    Trace(Verbose, LogSeverity.debug, "M5144-04: CUBE operation BACKUP processed " + count.ToString() + " record(s).", Log.GetStackTrace());
	}

	public static async Task Restore(Func<IDbConnection> cs, string filename, IRepositoryCertificateCache ccm, IStreamRepository? lsr = null)
	{ 
	    using CUBE4711BackupFile bup = new CUBE4711BackupFile();

	    if (lsr != null) {
		// The sink imports each restored content stream into the repository and yields the key
		// under which it was stored.
		bup.ContentSink = ((ck, s) => ImportContent(lsr, ck, s));
	    }

	    await bup.Open(filename);

	    await Restore(cs, bup, ccm);
	}

	/// <summary>
	/// Here ccm may be null, in which case signature records fail at the writer's certificate-cache
	/// check.
	/// </summary>
	public static async Task Restore(Func<IDbConnection> cs, IStorageBackupFile bfile, IRepositoryCertificateCache? ccm = null)
	{
	    CUBE4711BackupFile bup = (CUBE4711BackupFile) bfile;

	    CUBE4456ReplicationWriter writer = new CUBE4456ReplicationWriter(cs);
	    writer.CertificateCache = ccm;
	    // The callback logs the key and returns its argument unchanged.
	    writer.ContentToCache = (contentkey => {
					 Log.Restraint("R5128-01: @Restore: ContentToCache: {0}", contentkey?.ToBase32() ?? "(unspecified)");
					 return contentkey;
				     });

	    // The whole file is read into one parameter set before anything is written.
	    ReplicationWriteParameters wrp = await bup.GetRecords();
	    
	    Trace(true, LogSeverity.pimp,
		  "M5131-06: restore " + wrp.Records.Count.ToString() + " record(s) ...");
	    writer.Write(wrp);
	}

	/// <summary>
	/// Head checks whether the key is already present. If it is, the stream is not read and the
	/// given key is returned. Otherwise the stream is stored and the key returned by Put replaces
	/// the given one.
	/// </summary>
	internal static Task<byte[]> ImportContent(IStreamRepository lsr, byte[] contentkey, Stream s)
	{
	    if (!lsr.Head(contentkey)) {
		contentkey = lsr.Put(s);
		Log.Create(LogSeverity.network).WithHeader("M5130-07: import "
							   + contentkey.To20String() + " into [" + lsr + "].").Submit();
	    }
	    return Task.FromResult(contentkey);
	}
    }
}
