/*
 * Runs stored procedures against a database using connections from a supplied factory, and turns
 * their result rows into typed objects. Each operation opens a DbCommandContext, prepares a
 * procedure with named parameters and executes it. It then either reads the columns itself or
 * passes every row of every result set through ReadRecords and ReadRecord, where column 0 picks
 * the record type and the other columns fill the matching object. The tracing helpers log
 * procedure calls when SQL tracing is on or when a call failed. An error row sent back by a
 * procedure becomes an exception that stops the whole read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using Common.Data;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Security;
using Security.Context;

namespace DRATAVEL.SQL.Abstract
{
	/// <summary>
	/// Subclasses add the procedure-specific operations; this base holds the connection factory and
	/// also exposes it through IDatabaseConnectionSource.
	/// </summary>
	public abstract class DatabaseAccessorBase : IDatabaseConnectionSource
	{
		/// <summary>
		/// Set once by the constructor and called on every GetConnection, so each opened context
		/// gets whatever connection the factory returns at that moment.
		/// </summary>
		Func<IDbConnection> ConnectionFactory { get; }
		/// <summary>
		/// Returns the runtime type name, so log headers built from this accessor show the concrete
		/// subclass.
		/// </summary>
		public override string ToString()
		{
			return GetType().Name;
		}
		/// <summary>
		/// Read again on each call, so switching the SQL trace flag takes effect for the next
		/// traced procedure; subclasses may override it.
		/// </summary>
		protected virtual bool ShowSQL
		{
			get { return ClassTrace.IsTraceEnabled(typeof(DRATAVELDatabaseSQLTraceFlag)); }
		}
		/// <summary>
		/// Logs at debug severity, and only when condition holds.
		/// </summary>
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
				Trace(true, LogSeverity.debug, message, data);
		}
		/// <summary>
		/// The header left-aligns the accessor name in a 30-character field before the message; for
		/// example, an accessor named SqlAccessor (11 characters) is followed by 19 spaces, then
		/// the closing bracket and the message.
		/// </summary>
		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
                Log.Create(severity).WithHeader(@"[{0,-30}] {1}", [this, message]).WithData(data).Submit();
		}
		/// <summary>
		/// Passes false as the condition, so this traces only when SQL tracing is on or an error is
		/// given.
		/// </summary>
		protected void TraceSQL(DbCommandContext db, string message, Exception error = null, params object[] data)
		{
			TraceSQL(db, false, message, error, data);
		}
		/// <summary>
		/// A non-null error forces the entry out whatever condition and ShowSQL say, so failed
		/// calls always reach the log.
		/// </summary>
		protected void TraceSQL(DbCommandContext db, bool condition, string message, Exception error = null, params object[] data)
		{
			if (condition || ShowSQL || error != null)
				TraceSQLAlways(db, message, error, data);
		}
		protected void TraceSQLAlways(DbCommandContext db, string message, Exception error = null, params object[] data)
		{
			// The command's debug text and the error, which may be null, are placed ahead of the
			// caller's data, so the logged data always starts with these two items.
			object[] m = [.. new[] { db.ToDebugString(), (object)error }.Concat(data)];
			// Severity depends only on the error: error when one is given, debug otherwise.
			var s = error != null ? LogSeverity.error : LogSeverity.debug;
			Trace(true, s, message, m);
		}
		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
                Log.CreateWarning().WithHeader(@"[{0,-30}] {1}", [this, message]).WithData(data).Submit();
		}
		/// <summary>
		/// Throws ApplicationException with the given message when condition is false; otherwise
		/// returns without effect.
		/// </summary>
		protected void Check(bool condition, string message)
		{
			if (!condition)
				throw new ApplicationException(message);
		}
		/// <summary>
		/// A null factory throws ArgumentNullException here, so a missing factory fails at
		/// construction instead of on the first database call.
		/// </summary>
		public DatabaseAccessorBase(Func<IDbConnection> factory)
		{
			ConnectionFactory = factory ?? throw new ArgumentNullException("factory");
		}
		protected IDbConnection GetConnection()
		{
			return ConnectionFactory();
		}
		/// <summary>
		/// The caller owns the returned context and disposes it, as the operations below do with
		/// using or finally.
		/// </summary>
		protected DbCommandContext OpenDatabase()
		{
			return new DbCommandContext(GetConnection(), true);
		}
		/// <summary>
		/// The explicit implementation hands out the same delegate that GetConnection calls.
		/// </summary>
		Func<IDbConnection> IDatabaseConnectionSource.ConnectionFactory { get { return ConnectionFactory; } }
		#region certificate accessor
		/// <summary>
		/// Registers a certificate and returns the status row the procedure sends back; the using
		/// block disposes the context before the result is checked.
		/// </summary>
		public CertificateStatus CertificateRegister(CertificateParameters cp)
		{
			CertificateStatus result = null;
			using (var db = OpenDatabase())
			{
				var ts = UniqueTimeSource.GetUniqueTime();
				db.PrepareProcedure(@"CUBE_P_CertificateRegister");
				db.AddDateTimeParameter(@"Timestamp", ts);
				db.AddParameter(@"KeyIdentifier", cp.KeyIdentifier);
				db.AddParameter(@"ContentKey", cp.CertificateContentKey);
				// ContentKey20 is derived here from the same content key, so both parameters
				// always describe one key.
				db.AddParameter(@"ContentKey20", DigestFormatter.To20String(cp.CertificateContentKey));
				db.AddParameter(@"Content", cp.CertificateContent);
				db.AddParameter(@"CertificateType", cp.CertificateType);
				db.AddParameter(@"PublicKeyInfo", cp.PublicKeyInfo);
				db.AddParameter(@"AlgorithmOID", cp.AlgorithmOID);
                db.AddParameter(@"CommonName", cp.UserName);
                db.AddParameter(@"KeyBitSize", cp.KeyBitSize);
				db.AddParameter(@"WantResult", 1);
				TraceSQL(db, @"M4365-19: CUBE procedure [CUBE_P_CertificateRegister] ...");
				// Every row of every result set is read. Rows of other record types are discarded
				// and the last CertificateStatus wins; for example, two status rows yield the
				// second. An error row throws from ReadRecords before this point.
				result = ReadRecords(db).OfType<CertificateStatus>().LastOrDefault();
			}
			// If no CertificateStatus row came back, including an empty result, the call throws
			// ApplicationException instead of returning null.
			return result ?? throw new ApplicationException(@"E4508-17: certificate status was not received.");
		}
		#endregion 
		#region authentication
		/// <summary>
		/// Returns the rows of all result sets as CertificateData; no rows gives an empty array,
		/// not null.
		/// </summary>
		public CertificateData[] CertificateLookup(SignerReference signer)
		{
			List<CertificateData> datalist = new List<CertificateData>();
			// Holds the caught exception so the finally block can trace the call at error
			// severity. On success it stays null, and whether the call is traced then depends on
			// ShowSQL.
			Exception xerror = null; 
			var db = OpenDatabase();
			try
			{
				db.PrepareProcedure(@"CUBE_P_CertificateLookup");
				db.AddParameter(@"UserName", signer.UserName);
				db.AddParameter(@"KeyIdentifier", signer.KeyIdentifier);
				// Column 0 is not read; only columns 1 to 4 are mapped, for every row of every
				// result set.
				using (var reader = db.Command.ExecuteReader())
					do while (reader.Read())
						datalist.Add(new CertificateData
						{
							CertificateType = reader.ReadString(1),
							Encoded = reader.ReadBinary(2),
							UserName = reader.ReadString(3),
							KeyIdentifier = reader.ReadString(4)
						});
					while (reader.NextResult());
			}
			catch (Exception e)
			{
				xerror = e;
				// Rethrown after being recorded, so the trace in finally runs before the exception
				// leaves the method.
				throw e.PreserveStackTrace();
            }
            finally 
			{
                // The trace runs before Dispose, so the command's debug text is taken from a
                // context that has not yet been disposed.
                TraceSQL(db, @"M4509-33: CUBE procedure [CUBE_P_CertificateLookup]", xerror);
                db.Dispose();
			}
			return datalist.ToArray();
		}
		#endregion
		/// <summary>
		/// Rows are buffered into a list before returning, so the reader is closed before callers
		/// iterate; an exception from any row throws away everything read so far.
		/// </summary>
		protected IEnumerable<object> ReadRecords(DbCommandContext db)
		{
			List<object> recordset = new List<object>();
			using (var reader = db.Command.ExecuteReader())
				do while (reader.Read())
					recordset.Add(ReadRecord(reader));
				while (reader.NextResult());
			return recordset;
		}
		/// <summary>
		/// Column 0 holds the record type id, which decides the object built from the other
		/// columns. An unknown id throws ArgumentException, which is logged and rethrown below like
		/// any other failure.
		/// </summary>
		protected object ReadRecord(IDataReader reader)
		{
			object result;
			// Starts at the default so the warning below can still name a value when reading
			// column 0 itself fails.
			RecordTypeID id = default(RecordTypeID);
			try
			{
				id = (RecordTypeID)reader.GetInt32(0);
                this.Trace(false, @"M4364-04: CUBE database record [" + id.ToString() + @"] ...");
				switch (id)
				{
					case RecordTypeID.AttachResult:
					case RecordTypeID.AttachNotFound:
						result = ReadAttachResult(reader);
						break;
                    case RecordTypeID.RetentionStatus:
						result = new RetentionStatus
						{
							PolicyOwner = reader.ReadString(1, false),
							StorageGroup = reader.ReadString(2),
							PolicyDisposition = (PolicyDisposition)reader.ReadInt32(3, false),
							RetentionDisposition = (RetentionDisposition)reader.ReadInt32(4, false),
							StartTime = reader.ReadDateTime(5)
						};
						break;
					case RecordTypeID.JobStatus:
						result = new JobStatus
						{
							JobID = reader.ReadInt32(1, false),
							JobType = reader.ReadString(2),
							DueTime = reader.ReadDateTime(3),
							JobParameters = reader.ReadString(4, true),
							SubjectID = reader.ReadInt32(5, false)
						};
						break;
                    case RecordTypeID.ContentStatus:
						result = ReadTypedRecord(reader, new ContentStatus());
                        break;
                    case RecordTypeID.ContentBinding:
						result = ReadTypedRecord(reader, new ContentBinding());
                        break;
					case RecordTypeID.RepositoryStatus:
						result = new RepositoryStatus
						{
							Location = reader.ReadString(1, true),
							Owner = reader.ReadString(2, true)
						};
						break;
					case RecordTypeID.RepositoryCertificateStatus:
						result = new RepositoryCertificateStatus
						{
							Purpose = reader.ReadString(1),
							Certificate = reader.ReadBinary(2)
						};
						break;
					case RecordTypeID.NodeStatus:
						result = ReadTypedRecord(reader, new NodeStatus());
						break;					
					case RecordTypeID.StorageStatus:
						result = ReadTypedRecord(reader, new StorageStatus());
						break;
					case RecordTypeID.PolicyStatus:
						result = ReadTypedRecord(reader, new RetentionPolicyStatus());
						break;
					case RecordTypeID.SessionStatus:
						// Both BS values are read as 64-bit integers and widened to decimal.
						result = new SessionStatus
						{
							UserName = reader.ReadString(1),
							SessionIdentifier = reader.ReadString(2),
							GeneralAccess = (AccessPrivilege)reader.ReadInt32(3, false),
							AssertedQuota = reader.ReadInt64(4, false),
							ActiveQuota = reader.ReadInt64(5, true),
							BSUsed = (decimal)reader.ReadInt64(6, true),										
							BSPurchased = (decimal)reader.ReadInt64(7, true)
						};
						break;
					case RecordTypeID.CertificateStatus:
						result = new CertificateStatus
						{
							CertificateID = reader.ReadInt32(1, false),
							KeyIdentifier = reader.ReadString(2)
						};
						break;
				    case RecordTypeID.AuthAccessTokenData:
						result = new AuthTokenData
						{
							AccessToken = reader.ReadString(1),
							ExpiresIn = reader.ReadInt32(2, false)
						};
						break;
					// This record type alone sets IsAuthenticated; its three strings are read with
					// the reader's plain GetString.
					case RecordTypeID.AuthAuthorizationTicket:
						result = new AuthorizationTicket
						{
							IsAuthenticated = true,
							UserName = reader.GetString(1),
							SessionIdentifier = reader.GetString(2),
							KeyIdentifier = reader.GetString(3)
						};
						break;
					case RecordTypeID.ErrorIndication:
						// An error row becomes a CubeDatabaseException carrying the message from
						// column 1. When the row has no column 2, the status code falls back to 1;
						// for example, a two-column row gives code 1.
						throw new Exceptions.CubeDatabaseException(reader.ReadString(1), 2 < reader.FieldCount ? (ErrorStatusCode)reader.ReadInt32(2, true, 1) : (ErrorStatusCode)1);
					case RecordTypeID.ReplicationHeader:
						result = ReadTypedRecord(reader, new Replication.Data.ReplicationHeader());
						break;
					case RecordTypeID.AnchorReplication:
						result = ReadTypedRecord(reader, new Replication.Data.AnchorReplicationRecord());
						break;
					case RecordTypeID.AttachmentReplication:
						result = ReadTypedRecord(reader, new Replication.Data.AttachmentReplicationRecord());
						break;
					case RecordTypeID.RetentionReplication:
                        result = ReadTypedRecord(reader, new Replication.Data.RetentionReplicationRecord());
						break;
					case RecordTypeID.SignatureReplication:
                        result = ReadTypedRecord(reader, new Replication.Data.SignatureReplicationRecord());
						break;
					case RecordTypeID.PolicyReplication:
                        result = ReadTypedRecord(reader, new Replication.Data.PolicyReplicationRecord());
						break;
					case RecordTypeID.AccessControlReplication:
                        result = ReadTypedRecord(reader, new Replication.Data.AccessControlReplicationRecord());
						break;
					case RecordTypeID.ReplicationTrailer:
                        result = ReadTypedRecord(reader, new Replication.Data.ReplicationTrailer());
						break;
					case RecordTypeID.SubscriptionStatus:
						result = ReadTypedRecord(reader, new SubscriptionStatus());
						break;
					case RecordTypeID.NotificationRecipient:
						result = ReadTypedRecord(reader, new NotificationRecipient());
						break;
					case RecordTypeID.BackupStatus:
                        result = ReadTypedRecord(reader, new BackupStatus());
						break;
					case RecordTypeID.ContentContainerStatus:
						result = ReadTypedRecord(reader, new ContentContainerStatus());
						break;
					case RecordTypeID.ConsensusReplicationStatus:
						result = ReadTypedRecord(reader, new ConsensusReplicationStatus());
						break;
					case RecordTypeID.PermissionRecord:
						result = ReadTypedRecord(reader, new PermissionRecord());
						break;
					case RecordTypeID.AccessControlResult:
						result = ReadTypedRecord(reader, new AccessControlResult());
						break;
					case RecordTypeID.GroupMemberResult:
						result = ReadTypedRecord(reader, new GroupMemberResult());
						break;
					case RecordTypeID.VoucherStatus:
                        result = ReadTypedRecord(reader, new VoucherStatus());
                        break;
					default:
						throw new ArgumentException(@"E4265-26: CUBE recordtype [" + id.ToString() + @"] was not supported.");
				}
			}
			catch (Exception e)
			{
                // Every failure, including the exception thrown on purpose for an error row, is
                // logged as a warning with the record type and a stack trace, then rethrown.
                Warning(true, @"W4525-17: CUBE database record " + id.ToString().SQLIDQuote() + @" error: " + e.Message, Log.GetStackTrace(), e);
                throw e.PreserveStackTrace();
			}
			return result;
		}
		/// <summary>
		/// Columns 1 to 7 are always read. The signature columns 8 to 12 are read only when the row
		/// has at least 13 columns and column 8 is not null; for example, an 8-column row yields no
		/// signature.
		/// </summary>
		protected AttachResult ReadAttachResult(IDataReader reader)
		{
			var ar = new AttachResult
			{
				ContentKey = reader.ReadBinary(1),
				InsertTime = reader.ReadDateTime(2),
				UpdateTime = reader.ReadDateTime(3),
				ContentType = reader.ReadString(4),
				ContentIndex = reader.ReadString(5),
				Content = reader.ReadBinary(6, true),
				Disposition = (AttachDisposition)reader.ReadInt32(7, true, 0)
			};
			if (13 <= reader.FieldCount)
				if (!reader.IsDBNull(8))
				{
					var item = new AttachmentSignature();
					item.UserName = reader.ReadString(8);
					item.KeyIdentifier = reader.ReadString(9);
					item.Method = (SignatureMethod)reader.ReadInt32(10);
					item.SignatureTime = reader.ReadDateTime(11, true);
					item.VerifyData = reader.ReadBinary(12);
					// A row carries at most one signature, so Signatures holds a single item.
					ar.Signatures = [item];
				}
			return ar;
		}
		/// <summary>
		/// Fills result through a mapping built for this reader and result type starting at ordinal
		/// 1, so column 0, the type id, is never applied.
		/// </summary>
		object ReadTypedRecord(IDataReader reader, object result)
		{
			var recordmappings = SqlRecordMappingFactory.GetRecordMapping(reader, result.GetType(), 1);
			for (int i = 1; i < reader.FieldCount; i += 1)
			{
				// Mappings are looked up by column ordinal, and a null entry leaves that column
				// unused.
				var m = recordmappings[i];
				if (m != null)
					m.Apply(reader, result);
			}
			return result;
		}
		/// <summary>
		/// Reuses the caller's context without disposing it and reads only the first row; when
		/// there is no row, the record carries just its content key.
		/// </summary>
		protected Replication.Data.ContentReplicationRecord ReadContentRecord(DbCommandContext db, byte[] contentkey)
		{
			var result = new Replication.Data.ContentReplicationRecord { ContentKey = contentkey };
			db.PrepareProcedure(@"CUBE_P_ContentRead");
			db.AddParameter(@"ContentKey", contentkey);
			using (var reader = db.Command.ExecuteReader())
				if (reader.Read())
				{
					// Columns 0 and 1 are not read; length and content come from columns 2 and 3
					// and may be null.
					result.ContentLength = reader.ReadInt64(2, true);
					result.Content = reader.ReadBinary(3, true);
					// StoredInCatalog is ORed in only when content bytes were returned. A
					// zero-length or null content leaves Disposition unchanged apart from that
					// flag.
					result.Disposition |= result.Content == null ? 0 : Replication.Data.ContentRecordDisposition.StoredInCatalog;
				}
			return result;
		}
	}
}
