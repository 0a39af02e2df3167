/*
 * Runs every storage, authentication, permission, retention, job and backup operation as calls to
 * named stored procedures, and turns the records they return into response objects. Most public
 * methods follow one pattern: open a DbCommandContext through OpenDatabase or over GetConnection,
 * prepare a procedure, bind parameters, trace the SQL, then read records with ReadRecords and keep
 * those of the expected type. The user name from the ticket and a timestamp from UniqueTimeSource
 * go into most calls, and NotifySink, when present, receives attach read notifications. Multi-step
 * work such as Attach and retention changes reuses one context inside a transaction, so each
 * helper prepares a fresh procedure on the shared command before adding its parameters.
 */
namespace DRATAVEL.SQL
{
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Common;
using Common.Collections;
using Common.Data;

using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Security;
using DRATAVEL.Serialization;

/// <summary>
/// Each instance is bound to one authorization ticket and acts as that user for all calls that pass
/// UserName, so one accessor serves one authenticated caller.
/// </summary>
public class DRATAVELDatabaseAccessor : DRATAVEL.SQL.Abstract.DatabaseAccessorBase, IDRATAVELDA
{
	/// <summary>
	/// Optional sink; when null, AttachReadNotifications still reads the recipients but sends
	/// nothing.
	/// </summary>
	public DRATAVEL.Network.INotificationManager NotifySink { get; }

	public IAuthorizationTicket Ticket { get; }
	/// <summary>
	/// The constructor rejects a null ticket, so the "anonymous" fallback applies only when the
	/// ticket itself reports no user name.
	/// </summary>
	public string UserName => Ticket?.UserName ?? "anonymous";

	/// <summary>
	/// The connection factory goes to the base class; only the ticket is required, and the
	/// notification sink may be omitted.
	/// </summary>
	public DRATAVELDatabaseAccessor(Func<IDbConnection> factory, IAuthorizationTicket ticket, DRATAVEL.Network.INotificationManager notifysink = null) : base(factory) {
		this.Ticket = ticket ?? throw new ArgumentNullException(nameof(ticket));
		this.NotifySink = notifysink;
	}

	/// <summary>
	/// SQL tracing turns on either through the base setting or through a class trace flag on this
	/// accessor type alone.
	/// </summary>
	protected override bool ShowSQL => base.ShowSQL || ClassTrace.IsTraceEnabled(typeof(DRATAVELDatabaseAccessor));

	/// <summary>
	/// Gates the backup traces below; it does not affect whether the procedures run.
	/// </summary>
	protected bool ShowBackup => ClassTrace.IsTraceEnabled(typeof(DRATAVEL.Diagnostics.CUBEBackupVerboseTraceFlag));

	/// <summary>
	/// Gates the retention traces in RetentionControl, RetentionInquire, RetentionApply and
	/// RetentionStreamListing.
	/// </summary>
	protected bool ShowRetention => ClassTrace.IsTraceEnabled(typeof(DRATAVEL.Diagnostics.CUBERetentionProcedureTraceFlag));

	/// <summary>
	/// Passes the request's action name and arguments to one procedure and returns every record it
	/// yields, untyped, in response.Items.
	/// </summary>
	public ConfigurationResponse ConfigurationControl(ConfigurationRequest request) {
		DateTime timestamp;
		DbCommandContext db;
		var response = new ConfigurationResponse();
		using (db = OpenDatabase()) {
			timestamp = UniqueTimeSource.GetUniqueTime();
			PrepareProcedure(db, "CUBE_P_ConfigurationControl", timestamp, request.Action.ToString());
			db.AddParameter("Argument1", request.Argument1);
			db.AddParameter("Argument2S", request.Argument2S);
			db.AddParameter("Argument2Key", request.Argument2Key);
			// The same key goes in twice, raw and in its To20String form; a null key gives a null
			// second parameter through the null-conditional call.
			db.AddParameter("Argument2Key20", request.Argument2Key?.To20String());
			TraceSQL(db, "M4833-03: CUBE procedure [CUBE_P_ConfigurationControl] " + request.Action.ToString());
			response.Items = ReadRecords(db).ToList<object>();
		}
		return response;
	}

	/// <summary>
	/// Registers an authentication request in its own transaction; nothing is returned, and the
	/// procedure's records are read only so the call runs to completion before commit.
	/// </summary>
	public void AuthRequest(byte[] verifier, string token, AuthRequestParameters arp) {
		DateTime timestamp = UniqueTimeSource.GetUniqueTime();
		// The session identifier is derived from this call's timestamp and the key identifier, so
		// the same timestamp value goes both into the hash and into the Timestamp parameter.
		var sessionidentifier = ComputeSessionIdentifier(timestamp, arp?.KeyIdentifier);
		using (var db = OpenDatabase()) {
			db.BeginTransaction();
			db.PrepareProcedure("CUBE_P_Authenticate");
			db.AddParameter("Action", "request");
			db.AddParameter("Verifier", verifier);
			db.AddParameter("AccessToken", token);
			db.AddParameter("ClientIP", arp?.ClientIP);
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("KeyIdentifier", arp?.KeyIdentifier);
			db.AddParameter("SessionIdentifier", sessionidentifier);
			db.AddParameter("CertificateContentKey", arp?.CertificateContentKey);
			db.AddParameter("CertificateContent", arp?.CertificateContent);
			db.AddParameter("CertificateType", arp?.CertificateType);
			db.AddParameter("PublicKeyInfo", arp?.PublicKeyInfo);
			db.AddParameter("AlgorithmOID", arp?.AlgorithmOID);
			db.AddParameter("CommonName", arp?.UserName);
			// With no request parameters every arp field binds as null, and the key size falls
			// back to 0.
			db.AddParameter("KeyBitSize", arp?.KeyBitSize ?? 0);
			// A missing arp gives 0; otherwise any IsTrustedName other than an explicit false
			// gives 1, so an unset value counts as trusted.
			db.AddParameter("IsTrustedName", arp != null && arp.IsTrustedName != false ? 1 : 0);
			TraceSQL(db, "M4286-10: CUBE procedure [CUBE_P_Authenticate] (request) ...", null, ObjectDebugFormatter.ToDebugString(arp));
			ReadRecords(db);
			db.CommitTransaction();
		}
	}

	/// <summary>
	/// Looks up a token by verifier. If several token records come back, the last one wins, and a
	/// missing record or a null AccessToken both end in the same exception.
	/// </summary>
	public AuthTokenData AuthValidate(object verifier) {
		AuthTokenData data;
		DateTime timestamp = UniqueTimeSource.GetUniqueTime();
		using (var db = OpenDatabase()) {
			db.PrepareProcedure("CUBE_P_Authenticate");
			db.AddParameter("Action", "verify");
			db.AddParameter("Verifier", verifier);
			db.AddDateTimeParameter("Timestamp", timestamp);
			TraceSQL(db, "M4286-11: CUBE procedure [CUBE_P_Authenticate] (verify) ...");
			data = ReadRecords(db).OfType<AuthTokenData>().LastOrDefault();
		}
		if (data == null || data.AccessToken == null) {
			throw new ApplicationException("E4286-07: AUTH access token unavailable.");
		}
		return data;
	}

	/// <summary>
	/// A null token skips the database and yields a fresh ticket named "anonymous". A non-null
	/// token must resolve to a ticket, or CubeAuthenticationException is thrown.
	/// </summary>
	public AuthorizationTicket AuthCheck(string token) {
		var timestamp = UniqueTimeSource.GetUniqueTime();
		var ticket = new AuthorizationTicket();
		if (token != null) {
			using (var db = OpenDatabase()) {
				db.PrepareProcedure("CUBE_P_Authenticate");
				db.AddParameter("Action", "check");
				db.AddDateTimeParameter("Timestamp", timestamp);
				db.AddParameter("AccessToken", token);
				TraceSQL(db, "M4287-12: CUBE procedure [CUBE_P_Authenticate] (check) ...");
				// The last AuthorizationTicket among the returned records is used; the default
				// ticket created above is replaced, so a missing match becomes null and is caught
				// next.
				ticket = ReadRecords(db).OfType<AuthorizationTicket>().LastOrDefault();
				if (ticket == null) {
					throw new CubeAuthenticationException("E4287-11: authorization ticket not found.");
				}
				ticket.AuthenticationMethod = "AccessToken";
			}
		} else {
			ticket.UserName = "anonymous";
		}
		return ticket;
	}

	/// <summary>
	/// Unlike AuthRequest, this has no transaction and no null handling: arp must be non-null, and
	/// the session identifier is supplied by the caller rather than computed.
	/// </summary>
	public void AuthClientCertificate(string sessionidentifier, AuthRequestParameters arp) {
		DateTime timestamp = UniqueTimeSource.GetUniqueTime();
		using (var db = OpenDatabase()) {
			db.PrepareProcedure("CUBE_P_Authenticate");
			db.AddParameter("Action", "certificate");
			db.AddParameter("ClientIP", arp.ClientIP);
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("KeyIdentifier", arp.KeyIdentifier);
			db.AddParameter("SessionIdentifier", sessionidentifier);
			db.AddParameter("CertificateContentKey", arp.CertificateContentKey);
			db.AddParameter("CertificateContent", arp.CertificateContent);
			db.AddParameter("CertificateType", arp.CertificateType);
			db.AddParameter("PublicKeyInfo", arp.PublicKeyInfo);
			db.AddParameter("AlgorithmOID", arp.AlgorithmOID);
			db.AddParameter("CommonName", arp.UserName);
			db.AddParameter("KeyBitSize", arp.KeyBitSize);
			db.AddParameter("IsTrustedName", arp.IsTrustedName != false ? 1 : 0);
			TraceSQL(db, "M4286-10: CUBE procedure [CUBE_P_Authenticate] (certificate) ...");
			ReadRecords(db);
		}
	}

	/// <summary>
	/// Collects a user's permissions by breadth-first walk over group memberships. Each name
	/// dequeued is looked up, its PermissionRecord levels are gathered, and any GroupMemberResult
	/// adds a group to visit. Example: alice lists G1 and G2, and G1 lists G2 again; the repeated
	/// G2 is skipped, so three lookups run and GroupURIs is alice, G1, G2.
	/// </summary>
	public PermissionUserInfo PermissionsRead(string username) {
		var queue = new Queue<string>();
		var visited = new HashSet<string>();
		// OrderedSet keeps the first-seen order while dropping a level granted through more than
		// one group.
		var permissions = new OrderedSet<PermissionLevel>();
		// The starting user goes into visited as well, so it appears in GroupURIs and cannot be
		// re-queued by a cycle back to it.
		visited.Add(username);
		queue.Enqueue(username);
		DbCommandContext db;
		using (db = OpenDatabase()) {
			while (0 < queue.Count) {
				var un = queue.Dequeue();
				db.PrepareProcedure("CUBE_P_PermissionsRead");
				db.AddParameter("UserName", un);
				// The records are materialized before the loop so the command can be re-prepared
				// for the next name without an open reader.
				foreach (var rec in ReadRecords(db).ToList()) {
					switch (rec) {
					case PermissionRecord r: permissions.Add(r.Permission); break;
					// Here continue applies to the foreach, so a group already seen is neither
					// queued nor visited twice.
					case GroupMemberResult r: if (!visited.Add(r.GroupURI)) continue; queue.Enqueue(r.GroupURI); break;
					default: Warning(true, "W5029-04: record [" + rec + "] was not used."); break;
					}
				}
				TraceSQL(db, "U4914-05: CUBE procedure [CUBE_P_PermissionsRead] " + un + ":");
			}
		}
		var response = new PermissionUserInfo();
		response.Permissions = permissions.ToList();
		response.GroupURIs = visited.ToList();
		response.UserName = username;
		Trace(ShowSQL, "U5029-07: CUBE user " + username.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " permission information:", permissions.ToSeparatorList((string)null), ObjectDebugFormatter.ToDebugString(response));
		return response;
	}

	/// <summary>
	/// Reports one content event through a dedicated context on GetConnection rather than
	/// OpenDatabase. The result is the single ContentStatus the procedure returns.
	/// </summary>
	public ContentStatus ContentReport(byte[] contentkey, ContentEventCode eventcode, long? filesize = null, string containeruri = null) {
		var timestamp = UniqueTimeSource.GetUniqueTime();
		using (var db = new Common.Data.DbCommandContext(GetConnection(), true)) {
			this.PrepareProcedure(db, "CUBE_P_ContentReport", timestamp, eventcode.ToString());
			db.AddParameter("ContentKey", contentkey);
			db.AddParameter("ContentKey20", contentkey.To20String());
			db.AddParameter("ContentLength", filesize);
			db.AddParameter("ContainerURI", containeruri);
			// The container kind is fixed to the local cache directory for every report.
			db.AddParameter("ContainerKind", (int)ContentContainerKind.LocalCacheDirectory);
			TraceSQL(db, "M4265-05: CUBE procedure [CUBE_P_ContentReport] " + contentkey.To20String() + ", " + eventcode.ToString() + ":");
			return this.ReadRecords(db).OfType<ContentStatus>().TheOneAndOnly();
		}
	}

	/// <summary>
	/// Lists every content container the procedure returns for the ContainerListing action.
	/// </summary>
	public ContentContainerCollection ContentContainers() {
		var timestamp = UniqueTimeSource.GetUniqueTime();
		var cr = new ContentContainerCollection();
		using (var db = new Common.Data.DbCommandContext(GetConnection(), true)) {
			this.PrepareProcedure(db, "CUBE_P_ContentControl", timestamp, "ContainerListing");
			TraceSQL(db, "M4729-10: CUBE procedure [CUBE_P_ContentControl] ContainerListing:");
			cr.Containers = this.ReadRecords(db).OfType<ContentContainerStatus>().ToList();
		}
		return cr;
	}

	/// <summary>
	/// Pages through content by key. The next call passes back LastKey as afterkey, and maxcount
	/// caps the rows returned per page.
	/// </summary>
	public ContentStatusCollection ContentListing(int afterkey, int maxcount) {
		var cl = new ContentStatusCollection();
		using (var db = new Common.Data.DbCommandContext(GetConnection(), true)) {
			// The timestamp is left at its default here, so UniqueTimeSource is not consulted for
			// a listing.
			PrepareProcedure(db, "CUBE_P_ContentControl", default, "ContentListing");
			db.AddParameter("IterationKey", afterkey);
			db.AddParameter("RowCountLimit", maxcount);
			TraceSQL(db, "M4729-10: CUBE procedure [CUBE_P_ContentControl] ContentListing:");
			cl.Contents = ReadRecords(db).OfType<ContentStatus>().ToList();
		}
		// Example: three rows whose last ContentID is 57 give LastKey 57; an empty page returns
		// afterkey unchanged, so a caller loops until the count is zero.
		cl.LastKey = 0 < cl.Contents.Count ? cl.Contents.Last().ContentID : afterkey;
		return cl;
	}

	/// <summary>
	/// Loads one content item, by iteration key or by content key, with its bindings and
	/// retentions. Records are sorted by type as they stream in.
	/// </summary>
	public ContentStatus ContentInfo(int key, byte[] contentkey = null) {
		DbCommandContext db;
		ContentStatus cs = null;
		List<ContentBinding> bindings = null;
		List<RetentionStatus> retentions = null;
		using (db = new Common.Data.DbCommandContext(GetConnection(), true)) {
			PrepareProcedure(db, "CUBE_P_ContentControl", default, "ContentInfo");
			db.AddParameter("ContentKey", contentkey);
			db.AddParameter("IterationKey", key);
			TraceSQL(db, "M4729-10: CUBE procedure [CUBE_P_ContentControl] ContentInfo:");
			foreach (var rec in ReadRecords(db)) {
				switch (rec) {
				// If several ContentStatus records arrive, the last one is kept.
				case ContentStatus r: cs = r; break;
				case ContentBinding r: bindings = bindings ?? new List<ContentBinding>(); bindings.Add(r); break;
				case RetentionStatus r: retentions = retentions ?? new List<RetentionStatus>(); retentions.Add(r); break;
				default: Warning(true, "W4917-09: record [" + rec + "] was not used."); break;
				}
			}
			// Bindings and retentions are attached only when a status record came back; otherwise
			// they are discarded and the method returns null. Either list stays null when no
			// records of its type arrived.
			if (cs != null) {
				cs.Bindings = bindings;
				cs.Retentions = retentions;
			}
		}
		return cs;
	}

	/// <summary>
	/// Registers a container URI, always as a local cache directory, and returns the one status
	/// record for it.
	/// </summary>
	public ContentContainerStatus ContentContainerRegister(string uri) {
		var timestamp = UniqueTimeSource.GetUniqueTime();
		using (var db = new Common.Data.DbCommandContext(GetConnection(), true)) {
			this.PrepareProcedure(db, "CUBE_P_ContentControl", timestamp, "ContainerRegister");
			db.AddParameter("URI", uri);
			db.AddParameter("Kind", (int)ContentContainerKind.LocalCacheDirectory);
			TraceSQL(db, "M4729-14: CUBE procedure [CUBE_P_ContentControl] ContainerRegister:");
			return this.ReadRecords(db).OfType<ContentContainerStatus>().TheOneAndOnly();
		}
	}

	/// <summary>
	/// Stores an attachment and its side effects in one transaction, in this order: the attachment
	/// row, per-user access entries, retention changes, then read notifications. The attachment key
	/// is computed before any database work, from the anchor key and the parameters.
	/// </summary>
	public AttachResult Attach(byte[] anchorkey, AttachParameters p, SignatureStatus sigstat) {
		byte[] attachmentkey = new AttachmentSerializer().ComputeAttachmentKey(anchorkey, p);
		DateTime timestamp;
		DbCommandContext db;
		AttachResult result = null;
		RetentionAction retentionaction;
		timestamp = UniqueTimeSource.GetUniqueTime();
		using (db = OpenDatabase()) {
			db.BeginTransaction();
			// Only when the connection's runtime type is named VdbConnection is this extra command
			// executed first, inside the same transaction and before the procedures that follow.
			if (db.Command.Connection.GetType().Name == "VdbConnection") {
				db.PrepareSQL("VMLS1 PROCEDURE CUBE_P_ATTACH PROCEDURE CUBE_P_RetentionControl PROCEDURE CUBE_P_AttachmentAccessSet");
				db.Command.ExecuteNonQuery();
			}
			result = AttachMain(db, timestamp, anchorkey, attachmentkey, p, sigstat);
			AttachAccessControl(db, attachmentkey, p.AccessControl, timestamp);
			// Attach maps to Retain and Detach to Unretain; any other action throws here, after
			// AttachMain has already run in the open transaction.
			retentionaction = RetentionActionFromAttachAction(p.ActionCode);
			RetentionApply(db, attachmentkey, RetentionKind.Attachment, p.Retention, timestamp, retentionaction, anchorkey);
			// The notification is handed to NotifySink inside this step, before the commit on the
			// next line.
			AttachReadNotifications(db, anchorkey, attachmentkey, timestamp);
			db.CommitTransaction();
		}
		// AttachMain returns through TheOneAndOnly, so this check applies only when that yields
		// null.
		if (result == null) throw new ApplicationException("E4265-23: result expected.");
		return result;
	}

	/// <summary>
	/// A null anchor key is rejected up front, while null query parameters become defaults. The
	/// After and Before times appear in the trace only when they differ from default.
	/// </summary>
	public QueryResponse Query(byte[] anchorkey, QueryParameters p) {
		if (anchorkey == null) throw new ArgumentNullException(nameof(anchorkey));
		p = p ?? new QueryParameters();
		IDataReader reader;
		QueryResponse QUERYrs = new QueryResponse();
		QUERYrs.AnchorKey = anchorkey;
		DbCommandContext db;
		DateTime timestamp = UniqueTimeSource.GetUniqueTime();
		using (db = OpenDatabase()) {
			db.PrepareProcedure("CUBE_P_QUERY");
			db.AddParameter("UserName", this.UserName);
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("AnchorKey", anchorkey);
			db.AddParameter("ContentType", p.ContentType);
			db.AddDateTimeParameter("After", p.After);
			db.AddDateTimeParameter("Before", p.Before);
			db.AddParameter("Direction", (int)p.Direction);
			db.AddParameter("Fetch", p.Fetch);
			TraceSQL(db, "M4271-12: CUBE procedure [CUBE_P_QUERY] " + anchorkey.To20String() + (p.After == default ? "" : " after " + p.After.ToString("O")) + (p.Before == default ? "" : " before " + p.Before.ToString("O")) + ":");
			// The reader walks every result set the procedure returns; non-AttachResult records
			// are read and ignored.
			using (reader = db.Command.ExecuteReader()) {
				while (true) {
					while (reader.Read()) {
						// WithAttachResult returns the response to keep, so the variable is
						// reassigned for each result.
						if (ReadRecord(reader) is AttachResult result) { QUERYrs = QUERYrs.WithAttachResult(result); }
					}
					if (!reader.NextResult()) break;
				}
			}
		}
		return QUERYrs;
	}

	public DeleteResponse Delete(DeleteRequest request) {
		throw new NotSupportedException();
	}

	/// <summary>
	/// Passes the quota action and its arguments to one procedure and returns every record,
	/// untyped.
	/// </summary>
	public QuotaResponse Quota(QuotaRequest request) {
		DateTime timestamp;
		DbCommandContext db;
		QuotaResponse response = new QuotaResponse();
		using (db = OpenDatabase()) {
			timestamp = UniqueTimeSource.GetUniqueTime();
			this.PrepareProcedure(db, "CUBE_P_QUOTA", timestamp, request.Action.ToString());
			db.AddParameter("AffectedUserName", request.AffectedUserName);
			db.AddParameter("UserNameRestriction", request.UserNameRestriction);
			db.AddParameter("CapacityRequested", request.CapacityRequested);
			db.AddParameter("QuotaRequested", request.QuotaRequested);
			db.AddParameter("VoucherCode", request.VoucherCode);
			// This trace call passes true, so quota calls are traced apart from the ShowSQL
			// setting.
			TraceSQL(db, true, "M4915-09: CUBE procedure [CUBE_P_QUOTA]:");
			response.Items = ReadRecords(db).ToList<object>();
		}
		return response;
	}

	/// <summary>
	/// Dispatches one retention action over a single open context. Parameters are normalized first,
	/// so an empty or null list behaves as one default entry.
	/// </summary>
	public RetentionResponse Retain(RetentionRequest request) {
		DbCommandContext db;
		RetentionResponse response = new RetentionResponse();
		DateTime timestamp = UniqueTimeSource.GetUniqueTime();
		var parameters = RetentionParametersNormalize(request.Parameters);
		using (db = OpenDatabase()) {
			switch (request.Action) {
			case RetentionAction.PolicyListing: response.Policies = RetentionPolicyListing(db); break;
			// Delete is handled exactly like Unretain; both reach RetentionApply with Unretain as
			// the action.
			case RetentionAction.Unretain or RetentionAction.Delete: response.Results = RetentionApply(db, timestamp, request.Affected, parameters, RetentionAction.Unretain); break;
			// Inquiry needs request.Affected with stream keys; otherwise RetentionRead throws
			// ArgumentException.
			case RetentionAction.Inquiry: response.Results = RetentionRead(db, request.Affected, parameters).ToList(); break;
			case RetentionAction.StreamListing: response.Results = RetentionStreamListing(db, parameters); break;
			default: throw new ArgumentException("E4449-21: CUBE method RETAIN action " + request.Action.ToString() + " was not supported.");
			}
		}
		return response;
	}

	/// <summary>
	/// Reads status for the ticket's session. A null action is passed, so the helper omits the
	/// Action parameter.
	/// </summary>
	public StatusResponse Status(StatusRequest request) {
		DbCommandContext db;
		StatusResponse response = new StatusResponse();
		using (db = OpenDatabase()) {
			var timestamp = UniqueTimeSource.GetUniqueTime();
			this.PrepareProcedure(db, "CUBE_P_STATUS", timestamp, null);
			db.AddParameter("SessionIdentifier", Ticket?.SessionIdentifier);
			TraceSQL(db, "M4365-18: CUBE procedure [CUBE_P_STATUS] ...");
			response.Items = ReadRecords(db).ToList<object>();
		}
		Trace(false, "M4724-06: CUBE database STATUS response:", ObjectDebugFormatter.ToDebugString(response));
		return response;
	}

	/// <summary>
	/// Handles additions before removals on one connection and timestamp. Only SubscriptionStatus
	/// records are kept from either pass.
	/// </summary>
	public SubscribeResponse Subscribe(SubscribeRequest request) {
		var items = new List<object>();
		var response = new SubscribeResponse();
		using (var db = this.OpenDatabase()) {
			DateTime timestamp = UniqueTimeSource.GetUniqueTime();
			items.AddRange(SubscribeStreamKeys(db, request.Add, "add", timestamp));
			items.AddRange(SubscribeStreamKeys(db, request.Remove, "remove", timestamp));
		}
		response.Results = items.OfType<SubscriptionStatus>().ToList();
		return response;
	}

	/// <summary>
	/// Registers group members one procedure call per record. All calls share one timestamp, run
	/// under the current user, and have no transaction.
	/// </summary>
	public GroupMemberResult[] Manifest(GroupMemberRecord[] records) {
		DateTime timestamp;
		DbCommandContext db;
		var results = new List<GroupMemberResult>();
		timestamp = UniqueTimeSource.GetUniqueTime();
		using (db = OpenDatabase()) {
			foreach (var gm in records) {
				db.PrepareProcedure("CUBE_P_GroupMemberRegister");
				db.AddParameter("UserName", UserName);
				db.AddDateTimeParameter("Timestamp", timestamp);
				db.AddParameter("GroupURI", gm.GroupURI);
				db.AddParameter("Evidence", gm.Evidence);
				db.AddParameter("MemberName", gm.MemberName);
				db.AddParameter("RoleName", gm.RoleName);
				db.AddParameter("SignerName", gm.SignerName);
				db.AddDateTimeParameter("NotBefore", gm.NotBefore);
				db.AddDateTimeParameter("NotAfter", gm.NotAfter);
				TraceSQL(db, "M4538-01: CUBE procedure [CUBE_P_GroupMemberRegister] " + gm.MemberName + ":");
				results.AddRange(ReadRecords(db).OfType<GroupMemberResult>());
			}
		}
		return results.ToArray();
	}

	/// <summary>
	/// Handles access-control records in order on one context. A query entry reads permissions in
	/// Access format for the named user; a change entry becomes one grant or revoke call per
	/// permission level that TranslateAccessControl yields.
	/// </summary>
	public AccessControlResult[] Manifest(AccessControlRecord[] aclist) {
		DateTime timestamp;
		DbCommandContext db;
		var results = new List<AccessControlResult>();
		timestamp = UniqueTimeSource.GetUniqueTime();
		using (db = OpenDatabase()) {
			foreach (var ac in aclist) {
				if (ac.IsQuery) {
					db.PrepareProcedure("CUBE_P_PermissionsRead");
					db.AddParameter("UserName", ac.UserName);
					db.AddParameter("Format", (int)DRATAVEL.Data.PermissionListMode.Access);
					TraceSQL(db, "M5004-20: CUBE procedure [CUBE_P_PermissionsRead] " + UserName + ":");
					results.AddRange(ReadRecords(db).OfType<AccessControlResult>());
				} else {
					// When the translation yields nothing, as for privilege None with permission
					// None, no call is made for that entry.
					foreach (var lx in TranslateAccessControl(ac.Privilege, ac.Permission)) {
						db.PrepareProcedure("CUBE_P_PermissionSet");
						db.AddParameter("UserName", UserName);
						db.AddDateTimeParameter("Timestamp", timestamp);
						db.AddParameter("Action", ac.IsRevoke ? "revoke" : "grant");
						db.AddParameter("AffectedUserName", ac.UserName);
						db.AddParameter("PermissionLevel", (int)lx);
						db.AddParameter("InitialQuota", ac.InitialQuota);
						TraceSQL(db, "M4538-01: CUBE procedure [CUBE_P_PermissionSet] " + ac.UserName + ", " + ac.Privilege.ToString() + ":");
						results.AddRange(ReadRecords(db).OfType<AccessControlResult>());
					}
				}
			}
		}
		return results.ToArray();
	}

	private RetentionAction RetentionActionFromAttachAction(AttachAction attachaction) {
		return attachaction switch {
			AttachAction.Attach => RetentionAction.Retain,
			AttachAction.Detach => RetentionAction.Unretain,
			_ => throw new NotSupportedException("E4452-10: CUBE method ATTACH action " + attachaction.ToString() + " was not supported.")
		};
	}

	/// <summary>
	/// Applies one retention action directly to one item in its own transaction, without the
	/// inquiry and aggregation step that RetentionApply uses. It returns the status records the
	/// procedure reports.
	/// </summary>
	public RetentionResult RetentionControl(byte[] itemkey, RetentionAction action, string policyname, RetentionKind itemkind = RetentionKind.Content) {
		// The policy name is split into owner and storage group relative to the current user, and
		// the policy key is then built from those two parts.
		PolicyNameConverter.ExtractPolicyName(UserName, policyname, out var owner, out var groupname);
		var entry = new RetentionResult();
		entry.ItemKey = itemkey;
		var policykey = PolicyNameConverter.BuildPolicyKey(owner, groupname);
		DbCommandContext db;
		var timestamp = UniqueTimeSource.GetUniqueTime();
		using (db = new DbCommandContext(GetConnection(), true)) {
			db.BeginTransaction();
			db.PrepareProcedure("CUBE_P_RetentionControl");
			db.AddParameter("UserName", UserName);
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("Action", action.ToString());
			db.AddParameter("ItemKey", itemkey);
			db.AddParameter("PolicyKey", policykey);
			db.AddParameter("PolicyOwner", owner);
			db.AddParameter("StorageGroup", groupname);
			db.AddParameter("ItemKind", itemkind);
			TraceSQL(db, ShowRetention, "M4364-08: CUBE procedure [CUBE_P_RetentionControl] " + itemkey.To20String() + ", " + action.ToString() + ":");
			IEnumerable<object> records = ReadRecords(db);
			entry.Entries = records.OfType<RetentionStatus>().ToList();
			db.CommitTransaction();
		}
		return entry;
	}

	/// <summary>
	/// Runs collection for one policy ID; the returned records are read only so the procedure
	/// completes.
	/// </summary>
	public void RetentionCollect(int policyid) {
		var timestamp = UniqueTimeSource.GetUniqueTime();
		using (var db = OpenDatabase()) {
			db.PrepareProcedure("CUBE_P_RetentionCollect");
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("PolicyID", policyid);
			TraceSQL(db, "M4454-07: CUBE procedure [CUBE_P_RetentionCollect] " + policyid.ToString() + ":");
			ReadRecords(db);
		}
	}

	/// <summary>
	/// Reads the current retention status of one item under each policy, one call per parameter
	/// entry. Every policy must be owned by the current user, or NotSupportedException is thrown
	/// before the call for that entry.
	/// </summary>
	private List<RetentionStatus> RetentionInquire(DbCommandContext db, byte[] itemkey, IEnumerable<RetentionParameters> parameters) {
		List<RetentionStatus> records = new List<RetentionStatus>();
		parameters = RetentionParametersNormalize(parameters);
		foreach (var p in parameters) {
			PolicyNameConverter.ExtractPolicyName(UserName, p.PolicyName, out var ownername, out var groupname);
			if (ownername != UserName) throw new System.NotSupportedException("E5055-04: policy access not allowed.");
			db.PrepareProcedure("CUBE_P_RetentionControl");
			db.AddParameter("UserName", UserName);
			db.AddParameter("Action", "Inquiry");
			db.AddParameter("ItemKey", itemkey);
			db.AddParameter("StorageGroup", groupname);
			TraceSQL(db, ShowRetention, "M4364-10: CUBE procedure [CUBE_P_RetentionControl] " + itemkey.To20String() + ", Inquiry:");
			records.AddRange(ReadRecords(db).OfType<RetentionStatus>());
		}
		return records;
	}

	/// <summary>
	/// Null or empty input becomes a one-element array holding a default RetentionParameters, so
	/// callers always loop at least once. Otherwise the input is copied into an array, which also
	/// fixes a lazy sequence for repeated enumeration.
	/// </summary>
	private RetentionParameters[] RetentionParametersNormalize(IEnumerable<RetentionParameters> parameters) {
		if (parameters == null || !parameters.Any()) {
			parameters = new[] { new RetentionParameters() };
		}
		return parameters.ToArray();
	}

	/// <summary>
	/// Produces one RetentionResult per affected stream key, each holding its inquiry entries.
	/// AddRange enumerates the Select at once, so every inquiry runs while the context is still
	/// open.
	/// </summary>
	private IEnumerable<RetentionResult> RetentionRead(DbCommandContext db, StreamKeySet affected, IEnumerable<RetentionParameters> parameters) {
		var entries = new List<RetentionResult>();
		parameters = RetentionParametersNormalize(parameters);
		var keylist = affected?.StreamKeys;
		// A null Affected or null StreamKeys makes the ?? operand throw before AddRange runs.
		entries.AddRange(keylist?.Select(s => new RetentionResult() {
			ItemKey = s,
			Entries = RetentionInquire(db, s, parameters)
		}) ?? throw new ArgumentException("E5054-12: stream-key argument missing."));
		return entries;
	}

	/// <summary>
	/// Each stream key gets its own transaction covering the change and a fresh inquiry. Keys whose
	/// transaction has already committed stay committed if a later key fails.
	/// </summary>
	private List<RetentionResult> RetentionApply(DbCommandContext db, DateTime timestamp, StreamKeySet affected, IEnumerable<RetentionParameters> parameters, RetentionAction action) {
		var entries = new List<RetentionResult>();
		foreach (var su in affected.StreamKeys) {
			db.BeginTransaction();
			RetentionApply(db, su, RetentionKind.Content, parameters, timestamp, action);
			entries.Add(new RetentionResult() {
				ItemKey = su,
				Entries = RetentionInquire(db, su, parameters).ToList()
			});
			db.CommitTransaction();
		}
		return entries;
	}

	/// <summary>
	/// Turns requested retention parameters into procedure calls. The requested parameters are
	/// validated against the ticket and action, then compared with the current state, and only the
	/// resulting changes are sent, each with its own action code. The anchor key is passed only on
	/// the Attach path.
	/// </summary>
	private void RetentionApply(DbCommandContext db, byte[] itemkey, RetentionKind kind, IEnumerable<RetentionParameters> parameters, DateTime timestamp, RetentionAction actioncode = RetentionAction.Retain, byte[] anchorkey = null) {
		// Current retention state is read first so the aggregator can work out only the changes
		// needed against it; changes may be empty, in which case no update call is made.
		var inquiry = RetentionInquire(db, itemkey, parameters);
		var validated = RetentionAggregator.ValidateParameters(parameters, Ticket, actioncode).ToArray();
		var changes = RetentionAggregator.Aggregate(inquiry, validated, Ticket, actioncode).ToArray();
		Trace(ShowRetention, LogSeverity.debug, "M4364-12: CUBE retention " + itemkey.To20String() + " action " + actioncode.ToString() + " apply " + changes.Count() + " change(s):",
			ObjectDebugFormatter.ToDebugString(inquiry),
			ObjectDebugFormatter.ToDebugString(validated),
			ObjectDebugFormatter.ToDebugString(changes));
		foreach (var update in changes) {
			PolicyNameConverter.ExtractPolicyName(UserName, update.PolicyName, out var owner, out var groupname);
			// The policy key is rebuilt per change from owner and group, the same way
			// RetentionControl and RetentionStreamListing build it.
			var policynamehash = PolicyNameConverter.BuildPolicyKey(owner, groupname);
			db.PrepareProcedure("CUBE_P_RetentionControl");
			db.AddParameter("UserName", UserName);
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("Action", update.ActionCode.ToString());
			db.AddParameter("ItemKey", itemkey);
			db.AddParameter("PolicyKey", policynamehash);
			db.AddParameter("PolicyOwner", owner);
			db.AddParameter("StorageGroup", groupname);
			db.AddParameter("ItemKind", kind);
			db.AddParameter("AnchorKey", anchorkey);
			TraceSQL(db, ShowRetention, "M4364-11: CUBE procedure [CUBE_P_RetentionControl] " + itemkey.To20String() + ", " + update.ActionCode.ToString() + ":");
			// The status records are read and dropped; materializing them makes the call complete
			// before the next change reuses the command.
			ReadRecords(db).OfType<RetentionStatus>().ToArray();
		}
	}

	/// <summary>
	/// Lists the policies visible to the current user; the command runs on the caller's context.
	/// </summary>
	private List<RetentionPolicyStatus> RetentionPolicyListing(DbCommandContext db) {
		db.PrepareProcedure("CUBE_P_PolicyRead");
		db.AddParameter("UserName", UserName);
		TraceSQL(db, "U4449-22: CUBE procedure [CUBE_P_PolicyRead]");
		return ReadRecords(db).OfType<RetentionPolicyStatus>().ToList();
	}

	/// <summary>
	/// Produces one RetentionResult per policy entry, filled with the streams that policy holds.
	/// The entry is added before reading, so a policy with no streams still appears with an empty
	/// StreamInfos list.
	/// </summary>
	private List<RetentionResult> RetentionStreamListing(DbCommandContext db, IEnumerable<RetentionParameters> parameters) {
		var entries = new List<RetentionResult>();
		foreach (var p in parameters) {
			PolicyNameConverter.ExtractPolicyName(UserName, p.PolicyName, out var owner, out var groupname);
			var policykey = PolicyNameConverter.BuildPolicyKey(owner, groupname);
			db.PrepareProcedure("CUBE_P_RetentionControl");
			db.AddParameter("UserName", UserName);
			db.AddParameter("Action", "StreamListing");
			db.AddParameter("PolicyKey", policykey);
			var entry = new RetentionResult();
			entry.StreamInfos = new List<RetentionStreamStatus>();
			entries.Add(entry);
			TraceSQL(db, ShowRetention, "R5054-13: CUBE procedure [CUBE_P_RetentionControl] stream-listing:");
			// Rows are read positionally across all result sets: column 0 is the stream key,
			// column 1 the item kind, column 2 the file size.
			using (var reader = db.Command.ExecuteReader()) {
				do {
					while (reader.Read()) {
						RetentionStreamStatus item = new RetentionStreamStatus();
						item.StreamKey = reader.ReadBinary(0, false);
						item.ItemKind = reader.ReadInt32(1, true, 0);
						item.FileSize = reader.ReadInt64(2, true, 0L);
						entry.StreamInfos.Add(item);
					}
				} while (reader.NextResult());
			}
		}
		return entries;
	}

	/// <summary>
	/// A null item kind becomes "catalog"; a non-null kind is passed through unchanged.
	/// </summary>
	public ConsensusReplicationStatus ReplicationStatus(byte[] itemkey, string itemkind) {
		itemkind = itemkind ?? (itemkind == null ? "catalog" : "anchor");
		ConsensusReplicationStatus status;
		using (var db = new DbCommandContext(GetConnection(), true)) {
			db.PrepareProcedure("CUBE_P_ReplicationStatus");
			db.AddParameter("EntityKind", itemkind);
			db.AddParameter("EntityKey", itemkey);
			status = ReadRecords(db).OfType<ConsensusReplicationStatus>().FirstOrDefault();
		}
		// When no status record comes back, an empty status object is returned instead of null.
		if (status == null) {
			status = new ConsensusReplicationStatus();
		}
		return status;
	}

	/// <summary>
	/// Binds the attach procedure's parameters from the attach parameters and the optional
	/// signature status. It returns the single AttachResult the procedure yields.
	/// </summary>
	private AttachResult AttachMain(DbCommandContext db, DateTime timestamp, byte[] anchorkey, byte[] attachmentkey, AttachParameters p, SignatureStatus sigstat) {
		var signer = sigstat?.Signer;
		db.PrepareProcedure("CUBE_P_ATTACH");
		db.AddParameter("UserName", UserName);
		db.AddDateTimeParameter("Timestamp", timestamp);
		db.AddParameter("Action", p.ActionCode.ToString());
		db.AddParameter("AnchorKey", anchorkey);
		db.AddParameter("AnchorKey20", anchorkey.To20String());
		db.AddParameter("ContentKey", p.ContentKey);
		db.AddParameter("ContentKey20", p.ContentKey.To20String());
		var bytes = p.Content;
		// ContentLength is bound only when inline content is present; otherwise the parameter is
		// left out.
		if (bytes != null) {
			db.AddParameter("ContentLength", bytes.Length);
		}
		db.AddParameter("ContentType", p.ContentType);
		db.AddParameter("ContentIndex", p.Index);
		db.AddParameter("AttachmentKey", attachmentkey);
		db.AddParameter("AttachmentKey20", attachmentkey.To20String());
		db.AddParameter("SignatureMethod", p.Signature?.Method);
		db.AddParameter("SignerUserName", signer?.UserName);
		db.AddParameter("SignerKeyIdentifier", signer?.KeyIdentifier);
		// SignatureTime is bound only when the signature carries a time value, rather than being
		// bound as null.
		if (p.Signature?.SignatureTime is DateTime signaturetime) { db.AddDateTimeParameter("SignatureTime", signaturetime); }
		db.AddParameter("SignatureData", p.Signature?.VerifyData);
		db.AddDateTimeParameter("Expires", p.Expires);
		db.AddParameter("Content", p.Content);
		TraceSQL(db, "M4265-05: CUBE procedure [" + db.Command.CommandText + "] (" + anchorkey.To7String() + ", " + attachmentkey.To7String() + ") ...");
		return ReadRecords(db).OfType<AttachResult>().TheOneAndOnly();
	}

	/// <summary>
	/// Writes one access entry per listed user for the new attachment; a null list or null entries
	/// skip this step entirely.
	/// </summary>
	private void AttachAccessControl(DbCommandContext db, byte[] attachmentkey, AttachmentAccessControl acl, DateTime timestamp) {
		if (acl != null && acl.Entries != null) {
			foreach (var e in acl.Entries) {
				db.PrepareProcedure("CUBE_P_AttachmentAccessSet");
				db.AddParameter("UserName", e.UserName);
				db.AddDateTimeParameter("Timestamp", timestamp);
				db.AddParameter("AttachmentKey", attachmentkey);
				db.AddParameter("Privilege", (int)e.Privilege);
				TraceSQL(db, "M4363-25: CUBE procedure [CUBE_P_AttachmentAccessSet]");
				ReadRecords(db);
			}
		}
	}

	/// <summary>
	/// Asks the database which recipients are due a read notification for the attachment, then
	/// sends one indication for the anchor. The indication is built even when the recipient list is
	/// empty.
	/// </summary>
	private void AttachReadNotifications(DbCommandContext db, byte[] anchorkey, byte[] attachmentkey, DateTime timestamp) {
		NotificationIndication indication = new NotificationIndication();
		indication.AnchorKey = anchorkey;
		this.PrepareProcedure(db, "CUBE_P_AttachmentNotifyRead", timestamp, "read-notifications");
		db.AddParameter("AttachmentKey", attachmentkey);
		TraceSQL(db, "M4552-08: CUBE procedure [CUBE_P_AttachmentNotifyRead] ...");
		indication.Recipients = ReadRecords(db).OfType<NotificationRecipient>().ToList();
		Trace(false, "U4922-05: CUBE notify " + anchorkey.To20String() + " with " + indication.Recipients.Count + " recipients:", ObjectDebugFormatter.ToDebugString(indication.Recipients));
		NotifySink?.SendNotification(indication);
	}

	/// <summary>
	/// Fetches up to maxcount jobs after the given time, one by default. A default DateTime is
	/// replaced with a fixed early date so all pending jobs qualify.
	/// </summary>
	public JobStatusCollection JobFetch(DateTime after, int maxcount = 1) {
		after = after == default ? DateTime.Parse("2000-01-01") : after;
		DbCommandContext db;
		var statuses = new JobStatusCollection();
		// The fetch timestamp is stored on the returned collection as well as passed to the
		// procedure, so a caller can see when the fetch ran.
		statuses.Timestamp = UniqueTimeSource.GetUniqueTime();
		using (db = OpenDatabase()) {
			db.PrepareProcedure("CUBE_P_JobFetch");
			db.AddDateTimeParameter("Timestamp", statuses.Timestamp);
			db.AddDateTimeParameter("After", after);
			db.AddParameter("MaxCount", maxcount);
			TraceSQL(db, "M4453-08: CUBE procedure [CUBE_P_JobFetch]");
			statuses.Jobs = ReadRecords(db).OfType<JobStatus>().ToList();
		}
		return statuses;
	}

	/// <summary>
	/// Records a job outcome; only the disposition and the error message differ between success and
	/// failure.
	/// </summary>
	public void JobReport(JobResult jobresult) {
		var timestamp = UniqueTimeSource.GetUniqueTime();
		DbCommandContext db;
		// A null error message marks the job Succeeded; any message, even empty, marks it
		// Failed.
		var disposition = jobresult.ErrorMessage == null ? DRATAVEL.Data.JobDisposition.Succeeded : DRATAVEL.Data.JobDisposition.Failed;
		using (db = OpenDatabase()) {
			db.PrepareProcedure("CUBE_P_JobReport");
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("JobID", jobresult.JobID);
			db.AddParameter("Disposition", disposition);
			db.AddParameter("ErrorMessage", jobresult.ErrorMessage);
			TraceSQL(db, "M4454-06: CUBE procedure [CUBE_P_JobReport]");
			ReadRecords(db);
		}
	}

	/// <summary>
	/// Queues a job with its type, subject and already-encoded parameters; nothing is returned.
	/// </summary>
	public void JobSchedule(JobParameters parameters) {
		using (var db = OpenDatabase()) {
			var timestamp = UniqueTimeSource.GetUniqueTime();
			db.PrepareProcedure("CUBE_P_JobSchedule");
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("JobType", parameters.JobType);
			db.AddParameter("SubjectID", parameters.SubjectID);
			db.AddParameter("JobParameters", parameters.EncodedParameters);
			TraceSQL(db, "M4715-07: CUBE procedure [CUBE_P_JobSchedule]:");
			ReadRecords(db);
		}
	}

	/// <summary>
	/// Creates a backup record. A timestamp supplied in the parameters is kept, while a default one
	/// is replaced with a fresh unique time.
	/// </summary>
	public BackupStatus BackupSetup(BackupParameters parameters) {
		DbCommandContext db;
		BackupStatus status;
		DateTime timestamp;
		using (db = OpenDatabase()) {
			timestamp = parameters.Timestamp;
			timestamp = default == timestamp ? UniqueTimeSource.GetUniqueTime() : timestamp;
			db.PrepareProcedure("CUBE_P_BackupControl");
			db.AddParameter("Action", "setup");
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("BackupLabel", parameters.BackupLabel);
			db.AddParameter("MediaURI", parameters.MediaURI);
			db.AddParameter("Disposition", (int)parameters.Disposition);
			// Exactly the one status record is expected from setup; the trace that follows
			// includes it.
			status = ReadRecords(db).OfType<BackupStatus>().TheOneAndOnly();
			TraceSQL(db, ShowBackup, "M4715-01: CUBE procedure [CUBE_P_BackupControl] setup:", null, ObjectDebugFormatter.ToDebugString(status));
		}
		return status;
	}

	/// <summary>
	/// Lists all backups. The statuses are materialized into a list before the context closes, so
	/// enumerating the result later does not touch the database.
	/// </summary>
	public IEnumerable<BackupStatus> BackupListing() {
		DbCommandContext db;
		IEnumerable<BackupStatus> statuses;
		using (db = OpenDatabase()) {
			UniqueTimeSource.GetUniqueTime();
			db.PrepareProcedure("CUBE_P_BackupControl");
			db.AddParameter("Action", "listing");
			TraceSQL(db, ShowBackup, "M4715-01: CUBE procedure [CUBE_P_BackupControl] listing:");
			statuses = ReadRecords(db).OfType<BackupStatus>().ToList();
		}
		return statuses;
	}

	/// <summary>
	/// Looks a backup up by ID or label, whichever is given, and returns the first match or null.
	/// </summary>
	public BackupStatus BackupInquiry(int? backupid = null, string backuplabel = null) {
		DbCommandContext db;
		BackupStatus status;
		using (db = OpenDatabase()) {
			db.PrepareProcedure("CUBE_P_BackupControl");
			db.AddParameter("Action", "inquiry");
			db.AddParameter("BackupID", backupid);
			db.AddParameter("BackupLabel", backuplabel);
			status = ReadRecords(db).OfType<BackupStatus>().FirstOrDefault();
			TraceSQL(db, ShowBackup, "M4715-08: CUBE procedure [CUBE_P_BackupControl] inquiry:", null, ObjectDebugFormatter.ToDebugString(status));
		}
		return status;
	}

	/// <summary>
	/// Reports a backup's outcome. The exception is reduced to its summary string, and a null error
	/// binds a null message.
	/// </summary>
	public void BackupReport(int backupid, BackupDisposition disposition, Exception error = null) {
		var timestamp = UniqueTimeSource.GetUniqueTime();
		using (var db = OpenDatabase()) {
			db.PrepareProcedure("CUBE_P_BackupControl");
			db.AddParameter("Action", "report");
			db.AddDateTimeParameter("Timestamp", timestamp);
			db.AddParameter("BackupID", backupid);
			db.AddParameter("Disposition", disposition);
			db.AddParameter("ErrorMessage", error?.ToSummaryString());
			TraceSQL(db, ShowBackup, "M4715-09: CUBE procedure [CUBE_P_BackupControl] report:");
			ReadRecords(db);
		}
	}

	/// <summary>
	/// Makes one subscribe call per stream key and returns every record from all calls, untyped. A
	/// null key set or null key list yields an empty list.
	/// </summary>
	private IEnumerable<object> SubscribeStreamKeys(DbCommandContext db, StreamKeySet keyset, string action, DateTime timestamp) {
		var list = new List<object>();
		IEnumerable<byte[]> keys = keyset?.StreamKeys;
		if (keys != null) {
			foreach (var key in keys) {
				this.PrepareProcedure(db, "CUBE_P_SUBSCRIBE", timestamp, action);
				db.AddParameter("AnchorKey", key);
				list.AddRange(ReadRecords(db));
			}
		}
		return list;
	}

	/// <summary>
	/// Prepares the named procedure and binds the parameters most calls share; it must come before
	/// any call-specific AddParameter. The Action parameter is added only when action is non-null.
	/// </summary>
	private void PrepareProcedure(DbCommandContext db, string spname, DateTime timestamp, string action = null) {
		db.PrepareProcedure(spname);
		db.AddParameter("UserName", UserName);
		db.AddDateTimeParameter("Timestamp", timestamp);
		if (action != null) {
			db.AddParameter("Action", action);
		}
	}

	/// <summary>
	/// Joins the key identifier and the base-36 timestamp with ":", hashes the text with SHA-256
	/// and encodes the hash in base 32. A different timestamp with the same key identifier
	/// therefore gives a different identifier.
	/// </summary>
	private string ComputeSessionIdentifier(DateTime timestamp, string keyid) {
		return new[] { keyid, DateTimeEncoding.EncodeBase36(timestamp) }.ToSeparatorList(":").ToSHA256().ToBase32();
	}

	/// <summary>
	/// An explicit permission level always wins and is yielded alone. Only when it is None is the
	/// privilege mapped: Read gives content and attachment read, Write gives content and attachment
	/// write, Owner gives All, and None or any other value gives nothing.
	/// </summary>
	private IEnumerable<PermissionLevel> TranslateAccessControl(AccessPrivilege privilege, PermissionLevel permission) {
		if (permission == PermissionLevel.None) {
			switch (privilege) {
			case AccessPrivilege.None: yield break;
			case AccessPrivilege.Read:
				yield return PermissionLevel.ContentRead;
				yield return PermissionLevel.AttachmentRead;
				yield break;
			case AccessPrivilege.Write:
				yield return PermissionLevel.ContentWrite;
				yield return PermissionLevel.AttachmentWrite;
				yield break;
			case AccessPrivilege.Owner: yield return PermissionLevel.All; yield break;
			default: yield break;
			}
		}
		yield return permission;
	}
}
}
