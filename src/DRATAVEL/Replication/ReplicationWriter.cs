/*
 * Applies a sequence of replication records to the repository over a single database context,
 * sending each record type to its own stored procedure. The private State holds the latest anchor
 * and the key and ID of the latest attachment. This lets access-control and signature records bind
 * to the attachment that precedes them, so input order matters. Signature records first resolve
 * the signer certificate through the certificate cache, reading it from stored content if needed,
 * and register it. Content records are either stored in the catalog or passed through
 * ContentToCache, depending on their disposition flag.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;
using Common.Data;
using DORLERIA;
using DORLERIA.Serialization;
using Security.Context;
using DRATAVEL.Data;
using DRATAVEL.Converters;
using DRATAVEL.Security;
using DRATAVEL.Serialization;
using DRATAVEL.SQL;
using DRATAVEL.SQL.Abstract;
using DRATAVEL.Replication.Data;

using DRATAVEL.Exceptions;

namespace DRATAVEL.Replication
{
    public class CUBE4456ReplicationWriter  : DatabaseAccessorBase, IReplicationWriter
    {
	private Func<IDbConnection> ConnectionFactory
	{
	    get;
	}
	/// <summary>
	/// Needed whenever a signature record is written; WriteCertificate checks that it is set.
	/// </summary>
	public IRepositoryCertificateCache CertificateCache
	{
	    get; set;
	}
	/// <summary>
	/// Called with the content bytes of records not stored in the catalog. The bytes it returns
	/// must equal the record's ContentKey exactly, otherwise the write throws.
	/// </summary>
	public Func<byte[],byte[]> ContentToCache
	{
	    get;
	    set;
	}

	public CUBE4456ReplicationWriter(Func<IDbConnection> factory) : base(factory) { }

	protected bool Verbose
	{
	    get { return ClassTrace.IsTraceEnabled(GetType()); }
	}

	public void Write(ReplicationWriteParameters p)
	{
	    // State is null until the first anchor. Attachment, access-control and signature records
	    // dereference it, so they must follow an anchor.
	    State? state = null;

	    using (DbCommandContext db = OpenDatabase()) {
		foreach (var record in p.Records) {
		    Trace(Verbose, "M4708-03: writing record " + record.ToDebugString() + " ...", ObjectDebugFormatter.ToDebugString(record));

		    if (record is AnchorReplicationRecord anchor) {
			WriteAnchor(db, anchor);
			// Each anchor starts a fresh State, which discards the previous attachment key and ID.
			state = new State(anchor);
		    } else if (record is RetentionReplicationRecord retention) {
			WriteRetention(db, retention);
		    } else if (record is AttachmentReplicationRecord attachment) {
			WriteAttachment(db, state, attachment);
		    } else if (record is AccessControlReplicationRecord accesscontrol) {
			WriteAccessControl(db, state, accesscontrol);
		    } else if (record is ContentReplicationRecord content) {
			WriteContent(db, content);
		    } else if (record is SignatureReplicationRecord signature) {
			WriteSignature(db, state, signature);
		    } else if (record is PolicyReplicationRecord policy) {
			WritePolicy(db, state, policy);
		    } else {
			Warning(true, "W4460-05: CUBE replication record [" + record + "] was not used.");
		    }

		}
	    }
	}

	private void WriteAnchor(DbCommandContext db, AnchorReplicationRecord anchor)
	{
	    db.PrepareProcedure("CUBE_P_RW_Anchor");
	    db.AddParameter("AnchorKey", anchor.AnchorKey);
	    db.AddParameter("AnchorKey20", anchor.AnchorKey.To20String());
	    db.AddDateTimeParameter("Timestamp", anchor.RTS);

	    TraceSQL(db, "M4460-06: CUBE replication [CUBE_P_RW_Anchor]:");
	    db.Command.ExecuteNonQuery();
	}

	private void WriteAttachment(DbCommandContext db, State state, AttachmentReplicationRecord attachment)
	{
	    int attachmentID;

	    // The attachment key is computed here from the anchor key, content key, content type and
	    // content index, so the same four values always give the same key.
	    byte[] attachmentKey = new AttachmentSerializer().ComputeAttachmentKey(new AttachmentToBeSigned(attachment.AnchorKey, attachment.ContentKey, attachment.ContentType, attachment.ContentIndex));

	    db.PrepareProcedure("CUBE_P_RW_Attachment");
	    db.AddParameter("AnchorKey", attachment.AnchorKey);
	    db.AddParameter("AnchorKey20", attachment.AnchorKey.To20String());
	    db.AddParameter("AttachmentKey", attachmentKey);
	    db.AddParameter("AttachmentKey20", attachmentKey.To20String());
	    db.AddParameter("ContentKey", attachment.ContentKey);
	    db.AddParameter("ContentKey20", attachment.ContentKey.To20String());
	    db.AddParameter("ContentType", attachment.ContentType);
	    db.AddParameter("ContentIndex", attachment.ContentIndex);
	    db.AddDateTimeParameter("InsertTime", attachment.InsertTime);
	    db.AddDateTimeParameter("UpdateTime", attachment.UpdateTime);
	    db.AddDateTimeParameter("DeleteTime", attachment.DeleteTime);
	    db.AddParameter("Content", attachment.Content);

	    TraceSQL(db, "M4460-08: CUBE replication [CUBE_P_RW_Attachment]:");
	    // The procedure must return an int. A null or differently typed scalar makes the unboxing
	    // cast throw.
	    attachmentID = (int) db.Command.ExecuteScalar();

	    // Recording the key lets the access-control and signature records that follow attach to
	    // this attachment.
	    state.SetAttachmentID(attachmentID);
	    state.SetAttachmentKey(attachmentKey);
	}

	private void WriteAccessControl(DbCommandContext db, State state, AccessControlReplicationRecord accesscontrol)
	{
	    db.PrepareProcedure("CUBE_P_RW_AccessControl");
	    // This binds to the most recent attachment under the current anchor. The key is null if no
	    // attachment has been written since that anchor.
	    db.AddParameter("AttachmentKey", state.AttachmentKey);
	    db.AddParameter("UserName", accesscontrol.UserName);
	    db.AddDateTimeParameter("CreatedTime", accesscontrol.CreatedTime);
	    db.AddParameter("Privilege", accesscontrol.Privilege);

	    TraceSQL(db, "M4460-09: CUBE replication [CUBE_P_RW_AccessControl]:");
	    db.Command.ExecuteNonQuery();
	}

	private void WritePolicy(DbCommandContext db, State state, PolicyReplicationRecord policy)
	{
	    db.PrepareProcedure("CUBE_P_RW_Policy");
	    db.AddParameter("PolicyKey", policy.PolicyKey);
	    db.AddParameter("PolicyOwner", policy.PolicyOwner);
	    db.AddParameter("StorageGroup", policy.StorageGroup);
	    db.AddDateTimeParameter("CreatedTime", policy.CreatedTime);
	    db.AddDateTimeParameter("LastCollected", policy.LastCollected);
	    db.AddParameter("BSUsed", policy.BSUsed);
	    db.AddParameter("BSPurchased", policy.BSPurchased);

	    TraceSQL(db, "M4460-10: CUBE replication [CUBE_P_RW_Policy]:");
	    db.Command.ExecuteNonQuery();
	}

	private void WriteSignature(DbCommandContext db, State state, SignatureReplicationRecord signature)
	{
	    Exception trapped = null;
	    // The certificate is registered before the signature procedure is prepared. If the lookup
	    // fails, the signature is not written.
	    CertificateStatus cstatus = WriteCertificate(db, signature.CertificateContentKey);

	    try {
		db.PrepareProcedure("CUBE_P_RW_Signature");
		db.AddParameter("AttachmentKey", state.AttachmentKey);
		db.AddDateTimeParameter("AttachTime", signature.AttachTime);
		db.AddDateTimeParameter("SignatureTime", signature.SignatureTime);
		db.AddParameter("SignatureMethod", signature.SignatureMethod);
		db.AddParameter("SignatureData", signature.SignatureData);
		db.AddParameter("KeyIdentifier", signature.KeyIdentifier);
		db.AddParameter("AlgorithmOID", signature.AlgorithmOID);
		db.AddParameter("PublicKeyInfo", signature.PublicKeyInfo);
		db.AddParameter("KeyBitSize", signature.KeyBitSize);
		db.AddParameter("CertificateID", cstatus.CertificateID);

		db.Command.ExecuteNonQuery();
	    } catch (Exception e) {
		// The exception is captured so the trace in finally can include it; the trace runs on
		// success too. The bare throw rethrows the original exception.
		trapped = e; throw;
	    } finally {
		TraceSQL(db, "M4460-11: CUBE replication [CUBE_P_RW_Signature]:", trapped);
	    }
	}

	private CertificateStatus WriteCertificate(DbCommandContext db, byte[] contentkey)
	{
	    Check(CertificateCache != null, "E4727-08: certificate cache required.");
	    // The cache receives a loader that reads the certificate from this database's content
	    // records.
	    ISecurityContext sc = CertificateCache.LookupContext(contentkey, () => ReadCertificate(db, contentkey));

	    Check(sc != null, "E5206-06: certificate " + contentkey.ToHex(0, int.MaxValue) + " was not found.");
	    CertificateParameters cp = CertificateConverter.GetCertificateParameters(sc);

	    // The registration status supplies the CertificateID stored with the signature.
	    return CertificateRegister(cp);
	}

	private X509Certificate2 ReadCertificate(DbCommandContext db, byte[] contentkey)
	{
	    ContentReplicationRecord conrrec = ReadContentRecord(db, contentkey);
	    if (conrrec.Content == null) throw new ContentUnavailableException("E4708-10: certificate content unavailable.");
	    // The raw content bytes are parsed as a certificate; a null Content throws
	    // ContentUnavailableException before parsing.
	    return new X509Certificate2(conrrec.Content);
	}

	private void WriteRetention(DbCommandContext db, RetentionReplicationRecord retention)
	{
	    db.PrepareProcedure("CUBE_P_RW_Retention");
	    db.AddDateTimeParameter("StartTime", retention.StartTime);
	    db.AddDateTimeParameter("EndTime", retention.EndTime);
	    db.AddParameter("ItemKind", retention.ItemKind);
	    db.AddParameter("PolicyKey", retention.PolicyKey);
	    db.AddParameter("ItemKey", retention.ItemKey);

	    TraceSQL(db, "U4710-01: CUBE replication [CUBE_P_RW_Retention]:");
	    db.Command.ExecuteNonQuery();
	}

	private void WriteContent(DbCommandContext db, ContentReplicationRecord content)
	{
	    // If the StoredInCatalog bit is set, the bytes go to the procedure. If it is clear, the
	    // bytes go through ContentToCache, and only the key and length are reported, with Content
	    // passed as null.
	    bool insertcontent = (content.Disposition & ContentRecordDisposition.StoredInCatalog) != 0;

	    if (!insertcontent) {
		if (content.Content != null) {
		    if (ContentToCache == null) throw new NotSupportedException("E4739-13: content cache not supported.");
		    byte[] contentkey = ContentToCache(content.Content);
		    // A nonzero CompareS result means the cache produced a different key than the record
		    // carries.
		    if (ByteArrayComparer.CompareS(content.ContentKey, contentkey) != 0) throw new ApplicationException("E4739-14: content cache writing mismatch.");
		} else {
		    Trace(false, "W5128-02: content " + content.ContentKey.To20String() + " not present.");
		}
	    }

	    db.PrepareProcedure("CUBE_P_ContentReport");
	    db.AddParameter("UserName", "replicator");
	    db.AddParameter("Action", "ReplicationWrite");
	    db.AddParameter("ContentKey", content.ContentKey);
	    db.AddParameter("ContentKey20", content.ContentKey.To20String());
	    db.AddParameter("ContentLength", content.ContentLength);
	    db.AddParameter("Content", insertcontent ? content.Content : null);

	    TraceSQL(db, "M4708-09: CUBE replication [CUBE_P_ContentReport]:");
	    db.Command.ExecuteNonQuery();
	}

	/// <summary>
	/// Holds the current anchor and the latest attachment's ID and key between calls within one
	/// Write.
	/// </summary>
	private class State
	{
	    public AnchorReplicationRecord Anchor
	    {
		get;
	    }
	    public AttachmentReplicationRecord Attachment
	    {
		get;
	    }
	    public int AttachmentID
	    {
		get; private set;
	    }
	    public byte[] AttachmentKey
	    {
		get; private set;
	    }

	    public State(AnchorReplicationRecord anchor)
	    {
		this.Anchor = anchor;
	    }
	    public void SetAttachmentID(int id)
	    {
		AttachmentID = id;
	    }
	    public void SetAttachmentKey(byte[] attachmentkey)
	    {
		AttachmentKey = attachmentkey;
	    }
	}
    }
}
