/*
 * Reads one batch of replication data by calling a stored procedure with the request's time
 * window, RID cursor, count limit and entity filter. Each returned row is classified as header,
 * trailer or record. Anchor timestamps in a batch must not decrease, and the largest becomes the
 * result's RTS. Content rows returned by the procedure are dropped. The content needed by each
 * signature, anchor-with-content or attachment record is instead read separately and placed
 * directly before that record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;
using Common.Data;
using DORLERIA;
using DORLERIA.Serialization;
using Security.Context;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Security;
using DRATAVEL.Serialization;
using DRATAVEL.SQL;
using DRATAVEL.SQL.Abstract;
using DRATAVEL.Converters;
using DRATAVEL.Replication.Data;


namespace DRATAVEL.Replication
{
    public class CUBE4456ReplicationReader : DatabaseAccessorBase, IReplicationReader
    {
	public CUBE4456ReplicationReader(Func<IDbConnection> factory) : base(factory) { }

	protected bool Verbose
	{
	    get { return ClassTrace.IsTraceEnabled(typeof(CUBE4456ReplicationReader)); }
	}

	protected override bool ShowSQL
	{
	    get { return base.ShowSQL || Verbose; }
	}

	public ReplicationReadResult ReplicationRead(ReplicationReadParameters parameters)
	{
	    ReplicationReadResult result = new ReplicationReadResult();
	    List<ReplicationRecord> records = new List<ReplicationRecord>();

	    using (DbCommandContext db = OpenDatabase()) {
		db.PrepareProcedure("CUBE_P_ReplicationRead");
		db.AddParameter("Action", "default");
		db.AddDateTimeParameter("RTSAfter", parameters.RTSAfter);
		db.AddDateTimeParameter("RTSBefore", parameters.RTSBefore);
		db.AddParameter("RID", parameters.RID);
		db.AddParameter("MaxCount", parameters.MaxCount);
		db.AddParameter("EntityKind", parameters.EntityKind.ToString().ToLower());
		db.AddParameter("EntityKey", parameters.EntityKey);
		TraceSQL(db, "M4456-03: CUBE procedure [CUBE_P_ReplicationRead] " + parameters.EntityKey?.To20String() + ":");

		foreach (object record in ReadRecords(db)) {
		    Trace(false, "M4708-04: CUBE replication record [" + record + "]:", ObjectDebugFormatter.ToDebugString(record));

		    if (record is ReplicationHeader header) { result.Header = header; continue; }
		    if (record is ReplicationTrailer trailer) {
			// A trailer with RID 0 has its LastRTS reset to default. Its RID is copied to the
			// result as the cursor for the next call.
			if (trailer.RID == 0) trailer.LastRTS = default;
			result.Trailer = trailer;
			result.RID = trailer.RID;
			continue;
		    }
		    if (record is ReplicationRecord rrecord) {
			// Content rows are skipped here because PrependContentRecords reads content again and
			// positions it before the records that depend on it.
			if (!(rrecord is ContentReplicationRecord)) records.Add(rrecord);
			if (rrecord is AnchorReplicationRecord arecord) {
			    // Equal anchor timestamps are allowed, but a lower one is rejected. For example,
			    // anchors at 10:00, 10:05 and 10:05 pass, while 10:03 arriving after 10:05 throws.
			    if (result.RTS < arecord.RTS) {
				result.RTS = arecord.RTS;
			    }
			    else if (arecord.RTS < result.RTS) {
				Warning(true, "W5128-04: RTS is past: " + arecord.RTS.ToString("O") + " < " + result.RTS.ToString("O"));
				throw new ApplicationException("E4757-13: replication sequence problem.");
			    }
			}
			else if (rrecord is ContentReplicationRecord) {
			    continue;
			} 
		    } else {
			Warning(true, "W4460-07: CUBE replication record [" + record + "] was not used.");
		    }
		}

		// PrependContentRecords queries db lazily, so ToList runs those queries here, before the
		// using block disposes the context.
		result.Records = records.SelectMany(r => PrependContentRecords(db, r)).ToList();
	    }

	    return result;
	}

	private IEnumerable<ReplicationRecord> PrependContentRecords(DbCommandContext db, ReplicationRecord record)
	{
	    // Content records must appear before dependent anchor or attachment records.

	    if (record is SignatureReplicationRecord signature) {
		yield return ReadContentRecord(db, signature.CertificateContentKey);
	    } else if (record is AnchorReplicationRecord anchor) {
		// An anchor with zero or negative ContentLength gets no content record.
		if (0 < anchor.ContentLength) {
		    yield return ReadContentRecord(db, anchor.AnchorKey);
		}
	    } else if (record is AttachmentReplicationRecord attachment) {
		yield return ReadContentRecord(db, attachment.ContentKey);
	    }

	    // Each record follows its content record, or stands alone when it needs none.
	    yield return record;
	}
    }
}
