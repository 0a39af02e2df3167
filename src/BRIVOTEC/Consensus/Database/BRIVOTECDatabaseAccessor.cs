/*
 * Maps consensus operations onto stored procedures. Each method builds a command, binds
 * parameters, traces the call and then either just executes it or reads rows whose first column is
 * a RecordIdentifier that decides how the rest of the row is decoded. Master lists are serialized
 * by MasterListSerializer when captured and deserialized when loaded. CaptureMasterList runs the
 * master capture and the capture of its attachments on one command inside one transaction, passing
 * the id returned by the first procedure to the second. Capture and attachment-read failures are
 * logged and wrapped by ConvertException; the other methods let exceptions propagate.
 */
using System.Data;
using System.Data.Common;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using Common;
using Common.Data;
using Newtonsoft.Json.Linq;
using Common.Diagnostics;
using Common.Exceptions;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Database.Abstract;
using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;
using DRATAVEL.Serialization;
using DRATAVEL.SQL;

namespace BRIVOTEC.Consensus.Database
{
    internal class BRIVOTECDatabaseAccessor : DRATAVELDatabaseAccessor, IBRIVOTECDA, IDRATAVELDA
    {
        public string ConnectionString { get; set; }
        /// <summary>
        /// Used only by ToString, which appends it in parentheses when it is set.
        /// </summary>
        public string Tag { get; set; }
        public BRIVOTECDatabaseAccessor(Func<IDbConnection> factory, IAuthorizationTicket ticket, INotificationManager? notifysink = null) : base(factory, ticket, notifysink)
        {
        }
        protected virtual bool Verbose => false;
        /// <summary>
        /// Procedure tracing is on when the base SQL display is enabled or when the SQL trace flag
        /// class is enabled.
        /// </summary>
        protected virtual bool ShowSP => ShowSQL || Common.ClassTrace.IsTraceEnabled(typeof(BRIVOTECDatabaseSQLTraceFlag));
        public override string ToString()
        {
            return GetType().Name + (Tag == null ? null : "(" + Tag + ")");
        }
        /// <summary>
        /// Passing always as true forces the trace even when ShowSP is off; the attachment capture
        /// loop does this for every row.
        /// </summary>
        protected void TraceProcedureCall(DbCommandContext db, bool always = false)
        {
            Trace(always || ShowSP, "M4077-05: CUBE procedure [" + db.Command.CommandText + "] ...", db.ToDebugString()!);
        }
        /// <summary>
        /// The base implementation offers no schema host; derived accessors may override it.
        /// </summary>
        public virtual ISqlSchemaHost? GetSchemaHost()
        {
            return null;
        }
        /// <summary>
        /// Values read from column 0 of result rows, so they must match the numbers that the stored
        /// procedures emit.
        /// </summary>
        protected enum RecordIdentifier
        {
            ConsensusKeyRecord = 0x01,
            LastMasterListRecord = 0x02,
            MasterListRecord = 0x03,
            SynchronizationRecord = 0x04,
            RefreshRecord = 0x05,
            MasterCaptureRecord = 0x06,
            AttachmentRecord = 0x07,
            NetworkNodeRecord = 0x08,
            RoutingRecord = 0x09,
            ContingentMember = 0x0A,
            AttachResult = 0x65,
        }//enum RecordIdentifier
        /// <summary>
        /// Only the first row is inspected. It must be a NetworkNodeRecord, and its column 1 gives
        /// the process id that is returned.
        /// </summary>
        public int OpenNode(NetworkAddress address, string networkname, string keyid, byte[] publickeyencoded, string? contingent = null)
        {
            int processid = 0;

            using (var db = CreateProcedureCall("CUBE_P_NodeOpen"))
            {
                db.AddParameter("Contingent", contingent);
                db.AddParameter("NetworkName", networkname);
                db.AddParameter("PublicKeyEncoded", publickeyencoded);
                db.AddParameter("KeyIdentifier", keyid);
                db.AddParameter("LNA", address.BAddress);

                TraceProcedureCall(db);

                using (var reader = db.Command.ExecuteReader())
                {
                    if (reader.Read() && reader.GetInt32(0) == (int)RecordIdentifier.NetworkNodeRecord)
                    {
                        processid = reader.GetInt32(1);
                    }
                }
            }//using db

            // A missing row, a different record type and a returned id of zero all end up here as
            // one failure.
            if (processid == 0)
            {
                throw new ArgumentException("E4057-12: open node unsuccessful.");
            }//if processid

            return processid;
        }//OpenNode
        /// <summary>
        /// Reads every result set and dispatches each row by its record id. Keys and contingent
        /// members go to the callbacks as they arrive, while the routing and last-timestamp values
        /// are written into the output, so a later row of the same kind overwrites an earlier one.
        /// An unknown record id throws after earlier callbacks have already run.
        /// </summary>
        public ConsensusNodeSetupData LoadNode(NetworkAddress affected, Action<ConsensusKeySetupData> registerkey, Action<ContingentMemberSetupData>? registermember = null)
        {
            var output = new ConsensusNodeSetupData();
            RecordIdentifier recid;

            using (var db = CreateProcedureCall("CUBE_P_NodeLoad"))
            {
                TraceProcedureCall(db);

                db.AddParameter("LNA", affected.BAddress);

                using (var reader = db.Command.ExecuteReader())
                {
                    // The do/while over NextResult makes the rows of every result set count, not
                    // just the first.
                    do
                    {
                        while (reader.Read())
                        {
                            recid = (RecordIdentifier)reader.GetInt32(0);
                            switch (recid)
                            {
                                case RecordIdentifier.ConsensusKeyRecord:
                                    registerkey(ReadConsensusKeyRecord(reader));
                                    break;
                                case RecordIdentifier.LastMasterListRecord:
                                    output.LastRTS = ReadDateTime(reader, 1); // [RemoteCaptureTS]
                                    break;
                                case RecordIdentifier.RoutingRecord:
                                    output.RoutingVersion = reader.ReadInt64(1, true, 0);
                                    output.NumberOfKeys = reader.ReadInt64(2, true, 0);
                                    break;
                                case RecordIdentifier.ContingentMember:
                                    // With no member callback, contingent member rows are skipped
                                    // instead of rejected.
                                    if (registermember != null)
                                    {
                                        registermember(ReadContingentMemberRecord(reader));
                                    }
                                    break;
                                default:
                                    throw new InvalidOperationException("E3957-05: database record [" + recid.ToString() + "] was not accepted.");
                            }//switch recid
                        }//while
                    } while (reader.NextResult());
                }//using reader
            }//using db

            return output;
        }//LoadNode
        /// <summary>
        /// Writes one contingent member's state as seen by the active member, stamped with a unique
        /// time. Key-related parameters are bound only when the address carries a public key, so
        /// the procedure must accept their absence.
        /// </summary>
        public void ContingentMemberRegister(NetworkAddress activemember, ContingentMemberSetupData data)
        {
            var timestamp = UniqueTimeSource.GetUniqueTime();

            using (var db = CreateProcedureCall("CUBE_P_ContingentMemberRegister"))
            {
                db.AddParameter("ActiveMember", activemember.BAddress);
                db.AddDateTimeParameter("Timestamp", timestamp);
                db.AddParameter("AffectedMember", data.LNA.BAddress);
                db.AddParameter("NodeState", (int)data.State);
                db.AddParameter("RoutingVersion", data.RoutingVersion);
                db.AddParameter("NumberOfKeys", data.NumberOfKeys);
                var spki = data.LNA.PublicKey;
                if (spki != null)
                {
                    db.AddParameter("KeyIdentifier", spki.KeyIdentifier);
                    // Only X.509 certificates are converted; the encoded bytes of any other format
                    // go into the same column unchanged.
                    if (spki.Format == CubeNetKeyFormat.X509EncodedCertificate)
                    {
                        // save as subject public key info format
                        db.AddParameter("PublicKeyInfo", CubeNetSecurityConverter.GetSubjectPublicKeyInfo(spki.Encoded));
                    }
                    else
                    {
                        db.AddParameter("PublicKeyInfo", spki.Encoded);
                    }//else
                    var details = spki.GetPublicKeyDetails();
                    // The algorithm and key size are bound only when the key can report its
                    // details.
                    if (details != null)
                    {
                        db.AddParameter("AlgorithmOID", details.AlgorithmOID);
                        db.AddParameter("KeyBitSize", details.KeyBitLength);
                    }//if details not null
                }//if spki
                db.AddParameter("NetworkName", data.LNA.NetworkName);

                TraceProcedureCall(db);

                db.Command.ExecuteNonQuery();
            }//using db
        }//ContingentMemberRegister

        /// <summary>
        /// Every row of the first result set must be a master list record. Each one is deserialized
        /// and handed to the callback in row order, and any other record throws after earlier lists
        /// have been registered.
        /// </summary>
        public void LoadMasterList(NetworkAddress activemember, ConsensusKey key, Action<MasterList> registerml)
        {
            using (var db = CreateProcedureCall("CUBE_P_MasterLoad"))
            {
                db.AddParameter("ActiveMember", activemember.SAddress); // do not make it binary
                db.AddParameter("ConsensusKey", key.Bytes);

                TraceProcedureCall(db);

                using (var reader = db.Command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var recid = (RecordIdentifier)reader.GetInt32(0);
                        if (recid == RecordIdentifier.MasterListRecord)
                        {
                            // The whole column is read into the buffer.
                            var buffer = reader.ReadBinary(1);
                            var ml = new MasterListSerializer().Deserialize(buffer);
                            registerml(ml);
                        }
                        else
                        {
                            throw new InvalidOperationException("E3957-04: database record [" + recid.ToString() + "] not accepted.");
                        }
                    }//while
                }//using reader
            }//using db
        }//LoadMasterList

        /// <summary>
        /// Serializes the list, opens a transaction, binds the list's identity and membership, and
        /// reads back the capture id. It then captures the attachments on the same command and
        /// commits. A throw anywhere skips the commit and is rethrown through ConvertException.
        /// </summary>
        public void CaptureMasterList(NetworkAddress activemember, MasterList masterlist, long routingversion, long numberofkeys)
        {
            var db = default(DbCommandContext?);
            int processid = 0;

            try
            {
                int i;
                var contentencoded = new MasterListSerializer().Serialize(masterlist);
                var ts = TimestampFactory.GetNextTimestamp();
                var key = masterlist.ConsensusKey;

                using (db = CreateProcedureCall("CUBE_P_MasterCapture"))
                {
                    db.BeginTransaction();

                    TraceProcedureCall(db);

                    db.AddParameter("ActiveMember", activemember.BAddress);
                    db.AddParameter("CaptureTimestamp", ts);
                    db.AddParameter("ActiveDisposition", masterlist.IndexOf(activemember));
                    db.AddParameter("ConsensusKey", key.Bytes);
                    db.AddParameter("DigestedText", key.SKey);
                    db.AddParameter("Sequence", masterlist.Sequence);
                    db.AddParameter("MasterTimestamp", masterlist.Timestamp);
                    // The SHA-256 digest is computed over exactly the bytes bound as
                    // ContentEncoded.
                    db.AddParameter("ContentDigest", contentencoded.ToSHA256());
                    db.AddParameter("ContentEncoded", contentencoded);
                    db.AddParameter("NumberOfAttachments", masterlist.Attachments?.Length ?? 0);
                    db.AddParameter("RoutingVersion", routingversion);
                    db.AddParameter("NumberOfKeys", numberofkeys);
                    // Members are sent twice: as one semicolon-joined list and as numbered
                    // parameters. Three members A, B, C give SAddressList "A;B;C" plus Member0 to
                    // Member2, so the parameter count grows with the membership.
                    db.AddParameter("SAddressList", string.Join(";", masterlist.Members.Select(e => e.SAddress)));
                    for (i = 0; i < masterlist.Members.Length; ++i)
                    {
                        db.AddParameter("Member" + i.ToString(), masterlist.Members[i].SAddress);
                    }//for members

                    // identify previous masterlist's members that are no longer part of this masterlist
                    var prev = masterlist.Previous;

                    // Departed members are numbered densely from zero. If the previous list was A,
                    // B, C and the current one is A, C, only Looser0 = B is bound.
                    if (prev != null)
                    {
                        i = 0;
                        foreach (var e in prev.Members)
                        {
                            if (!masterlist.Members.Contains(e))
                            {
                                db.AddParameter("Looser" + i.ToString(), e.SAddress);
                                ++i;
                            }
                        }//foreach
                    }

                    // processid stays 0 when no MasterCaptureRecord row comes back, and the last
                    // such row wins.
                    using (var reader = db.Command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var recid = (RecordIdentifier)reader.GetInt32(0);
                            if (recid == RecordIdentifier.MasterCaptureRecord)
                            {
                                processid = reader.GetInt32(1);
                            }
                        }//while
                    }//using reader

                    // The attachments reuse the open command and transaction, so they commit or
                    // fail together with the master list. A nonzero processid marks them as
                    // attachment kind 1.
                    if (masterlist.Attachments?.Length > 0)
                    {
                        CaptureAttachments(db, activemember, processid, masterlist.Timestamp, key, masterlist.Attachments);
                    }

                    db.CommitTransaction();
                }//using db
            }
            catch (Exception ex)
            {
                throw ConvertException(ex, nameof(CaptureMasterList));
            }
        }//CaptureMasterList

        /// <summary>
        /// Captures attachments that are not tied to a master list. The id is 0, which gives
        /// attachment kind 2, and no transaction is begun. The result list is complete before the
        /// command is disposed.
        /// </summary>
        public IEnumerable<AttachResult> CaptureAttachments(NetworkAddress affected, ConsensusKey key, DateTime mts, IEnumerable<AttachParameters> attachments)
        {
            using (var db = CreateCommand())
            {
                return CaptureAttachments(db, affected, 0, mts, key, attachments.ToArray());
            }
        }
        public SynchronizationData Synchronize(NetworkAddress activemember, NetworkAddress requestingmember, DateTime afterts)
        {
            // A default timestamp is replaced by a fixed floor date so that the procedure always
            // gets a real lower bound.
            if (afterts == default)
            {
                afterts = DateTime.Parse("2011-11-01");
            }
            // Returns the keys from SynchronizationRecord rows and the latest of their column 2
            // timestamps or afterts. Rows at 09:00 and 11:00 with afterts 10:00 give 11:00. Rows
            // of other kinds are ignored.
            var maxts = afterts;
            var lostkeys = new List<ConsensusKey>();

            using (var db = CreateProcedureCall("CUBE_P_NodeSynchronize"))
            {
                db.AddParameter("ActiveMember", activemember.SAddress);
                db.AddParameter("RequestingMember", requestingmember.SAddress);
                db.AddParameter("LastMasterListTimestamp", afterts);

                TraceProcedureCall(db);

                using (var reader = db.Command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.GetInt32(0) == (int)RecordIdentifier.SynchronizationRecord)
                        {
                            lostkeys.Add(GetConsensusKey(reader, 1));
                            // Ticks are compared without regard to DateTimeKind, and the result is
                            // always labelled UTC.
                            maxts = new DateTime(Math.Max(maxts.Ticks, reader.GetDateTime(2).Ticks), DateTimeKind.Utc);
                        }//if record
                    }//while
                }//using reader
            }//using db

            return new SynchronizationData()
            {
                LostConsensusKeys = lostkeys.ToArray(),
                LastTimestamp = maxts,
            };
        }//Synchronize

        /// <summary>
        /// Calls the procedure with the member, the key bytes and a unique timestamp, and reads no
        /// result.
        /// </summary>
        public void LooseMasterList(NetworkAddress affected, ConsensusKey key)
        {
            var timestamp = UniqueTimeSource.GetUniqueTime();

            using (var db = CreateProcedureCall("CUBE_P_MasterLoose"))
            {
                db.AddParameter("ActiveMember", affected.BAddress);
                db.AddParameter("ConsensusKey", key.Bytes);
                db.AddParameter("CaptureTS", timestamp);

                TraceProcedureCall(db);

                db.Command.ExecuteNonQuery();
            }
        }//LooseMasterList

        /// <summary>
        /// Each refresh row adds a key to a set, and any other record kind throws.
        /// </summary>
        public RefreshData ReadRefresh(NetworkAddress affected)
        {
            var output = new HashSet<ConsensusKey>();
            var timestamp = UniqueTimeSource.GetUniqueTime();
            RecordIdentifier recid;

            using (var db = CreateProcedureCall("CUBE_P_MasterRefresh"))
            {
                db.AddParameter("Affected", affected.SAddress);
                db.AddParameter("CallTimestamp", timestamp);
                // The procedure is asked for at most one result, yet the loop accepts however many
                // rows come back.
                db.AddParameter("MaximumNumberOfResults", 1);

                TraceProcedureCall(db);

                using (var reader = db.Command.ExecuteReader())
                {
                    do
                    {
                        while (reader.Read())
                        {
                            recid = (RecordIdentifier)reader.GetInt32(0);
                            if (recid == RecordIdentifier.RefreshRecord)
                            {
                                output.Add(GetConsensusKey(reader, 1));
                            }//if record
                            else
                            {
                                throw new InvalidOperationException("E3960-05: record " + recid.ToString() + " was not accepted.");
                            }//else invalid record
                        }//while read
                    } while (reader.NextResult());
                }//using reader
            }//using db

            return new RefreshData()
            {
                Keys = output.ToArray(),
            };
        }//ReadRefresh

        public IEnumerable<AttachResult> ReadAttachments(NetworkAddress affected, ConsensusKey key, QueryParameters parameters)
        {
            var output = default(List<AttachResult>);
            var timestamp = UniqueTimeSource.GetUniqueTime();

            try
            {
                // A nonpositive fetch count falls back to 7: Fetch 0 gives 7 and Fetch 20 stays
                // 20.
                var fetch = parameters.Fetch <= 0 ? 7 : parameters.Fetch;

                using (var db = CreateProcedureCall("CUBE_P_AttachmentRead"))
                {
                    db.AddParameter("UserName", "consensus");
                    db.AddDateTimeParameter("Timestamp", timestamp);
                    db.AddParameter("ActiveMember", affected.SAddress);
                    db.AddParameter("ConsensusKey", key.Bytes);
                    db.AddParameter("ConsensusKey20", key.To20String());
                    db.AddDateTimeParameter("NotBefore", parameters.After);
                    db.AddDateTimeParameter("NotAfter", parameters.Before);
                    db.AddParameter("Fetch", fetch);
                    // nameof ties the procedure parameter names to the property names, so renaming
                    // those properties renames the parameters.
                    db.AddParameter(nameof(parameters.ContentType), parameters.ContentType);
                    db.AddParameter(nameof(parameters.Direction), (int)parameters.Direction);

                    TraceProcedureCall(db);

                    // The rows are decoded by the base class ReadRecords, and only AttachResult
                    // records are kept.
                    output = ReadRecords(db).OfType<AttachResult>().ToList();
                }//using db
            }
            catch (Exception e)
            {
                throw ConvertException(e, nameof(ReadAttachments));
            }

            return output;
        }//ReadAttachments

        /// <summary>
        /// Never returns null: with no status row, an empty status object is returned instead.
        /// </summary>
        public ConsensusReplicationStatus ReplicationStatus(byte[] consensuskey)
        {
            var output =
                default(ConsensusReplicationStatus);

            using (var db = OpenDatabase())
            {
                db.PrepareProcedure("CUBE_P_ReplicationStatus");

                db.AddParameter("EntityKind", "anchor");
                db.AddParameter("EntityKey", consensuskey);

                TraceProcedureCall(db);

                output = ReadRecords(db).OfType<ConsensusReplicationStatus>().FirstOrDefault();
                output ??= new ConsensusReplicationStatus();
            }

            return output;
        }//ReplicationStatus

        /// <summary>
        /// Column layout: 1 holds the key bytes, 3 the master timestamp and 4 the disposition.
        /// Column 2 is not read.
        /// </summary>
        private ConsensusKeySetupData ReadConsensusKeyRecord(IDataReader reader)
        {
            var keyid = ConsensusKeyFactory.FromBytes(reader.ReadBinary(1));
            return new ConsensusKeySetupData()
            {
                Key = keyid,
                MasterTS = ReadDateTime(reader, 3),
                Disposition = reader.GetInt32(4),
            };
        }//ReadConsensusKeyRecord

        private AttachmentInformation ReadAttachmentRecord(IDataReader reader)
        {
            var output = new AttachmentInformation()
            {
                MasterTimestamp = ReadDateTime(reader, 1),
                Position = reader.GetInt32(2),
                ContentType = reader.GetString(3),
                Index = reader.IsDBNull(4) ? null : reader.GetString(4),
                Content = reader.ReadBinary(5),
                MasterSequence = reader.GetInt64(6),
            };
            var buffer = new byte[32];
            reader.GetBytes(7, 0, buffer, 0, buffer.Length);
            output.AttachmentDigest = buffer;
            return output;
        }

        /// <summary>
        /// Columns 1 through 9 map in order onto the setup fields. Column 1 is parsed into a
        /// network address.
        /// </summary>
        private ContingentMemberSetupData ReadContingentMemberRecord(IDataReader reader)
        {
            return new ContingentMemberSetupData()
            {
                LNA = NetworkAddressManager.LoadAddress(reader.ReadBinary(1)),
                State = (ContingentNodeState)reader.ReadInt32(2),
                LastModified = ReadDateTime(reader, 3),
                RoutingVersion = reader.ReadInt64(4, true, 0),
                NumberOfKeys = reader.ReadInt64(5, true, 0),
                SubjectPublicKeyInfo = reader.ReadBinary(6, true),
                NetworkName = reader.ReadString(7, true),
                AlgorithmOID = reader.ReadString(8, true),
                KeyBitSize = reader.ReadInt32(9, true),
            };
        }//ReadContingentMemberRecord

        /// <summary>
        /// The stored value is relabelled as UTC without shifting it, so a value of 12:00 stays
        /// 12:00 but gets Kind Utc.
        /// </summary>
        private DateTime ReadDateTime(IDataReader reader, int colindex)
        {
            var ts = reader.GetDateTime(colindex);
            ts = new DateTime(ts.Ticks, DateTimeKind.Utc);
            return ts;
        }


        /// <summary>
        /// Each call yields a new context on a connection from GetConnection, which callers dispose
        /// through using.
        /// </summary>
        protected DbCommandContext CreateCommand()
        {
            return new DbCommandContext(GetConnection(), true);
        }
        protected DbCommandContext CreateProcedureCall(string procname)
        {
            var db = CreateCommand();
            db.PrepareProcedure(procname);
            return db;
        }

        /// <summary>
        /// Copies 32 bytes of column colid into a new buffer and builds the key from it.
        /// </summary>
        private ConsensusKey GetConsensusKey(IDataReader reader, int colid)
        {
            var buffer = new byte[32];
            reader.GetBytes(colid, 0, buffer, 0, buffer.Length);
            return ConsensusKeyFactory.FromBytes(buffer);
        }
        /// <summary>
        /// The digest mixes in the consensus key bytes, so the same content under another key gets
        /// a different digest.
        /// </summary>
        private byte[] ComputeAttachmentDigest(ConsensusKey key, AttachParameters radical)
        {
            return AttachmentSerializer.ComputeAttachmentKey(
                key.Bytes,
                radical.ContentKey,
                radical.ContentType,
                radical.Index);
        }//ComputeAttachmentDigest
        /// <summary>
        /// Prepares the procedure once and binds the fixed parameters once. It keeps handles to the
        /// per-attachment parameters and reassigns them for each item, executing once per
        /// attachment. Position is the array index, and the kind is 1 for a master list id or 2 for
        /// none.
        /// </summary>
        private IEnumerable<AttachResult> CaptureAttachments(DbCommandContext db, NetworkAddress affected, int mlid, DateTime masterts, ConsensusKey key, AttachParameters[] attachments)
        {
            var output = new List<AttachResult>();

            db.PrepareProcedure("CUBE_P_AttachmentCapture");

            db.AddParameter("UserName", "consensus");
            // The placeholder is overwritten with a fresh unique time for each attachment, so no
            // two rows share a timestamp.
            var ptsparam = db.AddDateTimeParameter("Timestamp", default(DateTime));
            db.AddParameter("MLID", mlid);
            db.AddParameter("Affected", affected.BAddress);
            db.AddParameter("MasterTimestamp", masterts);
            db.AddParameter("AttachmentKind", mlid != 0 ? 1 : 2);
            db.AddParameter("ConsensusKey", key.Bytes);
            var posparam = db.AddParameter("Position", null);
            var ptypeparam = db.AddParameter("ContentType", null);
            var indexparam = db.AddParameter("Index", null);
            var adigestparam = db.AddParameter("AttachmentKey", null);
            var contentparam = db.AddParameter("Content", null);
            var ckeyparam = db.AddParameter("ContentKey", null);

            for (var pos = 0; pos < attachments.Length; ++pos)
            {
                var radical = attachments[pos];
                var adigest = ComputeAttachmentDigest(key, radical);

                posparam.Value = pos;
                ptypeparam.Value = radical.ContentType;
                // A null index is sent as DBNull.Value so that it arrives as SQL NULL.
                indexparam.Value = (object?)radical.Index ?? DBNull.Value;
                contentparam.Value = radical.Content;
                adigestparam.Value = adigest;
                ptsparam.Value = UniqueTimeSource.GetUniqueTime();
                ckeyparam.Value = radical.ContentKey;

                TraceProcedureCall(db, true);

                // Results of each execution are appended, so the output follows attachment order.
                output.AddRange(ReadRecords(db).OfType<AttachResult>());
            }//for attachments

            return output;
        }//CaptureAttachments
        /// <summary>
        /// Logs the original message and returns a wrapper for the caller to throw, so every
        /// converted failure surfaces as DatabaseAccessorException with the cause attached.
        /// </summary>
        private Exception ConvertException(Exception ex, string methodname)
        {
            Warning(true, "W4069-14: method [" + methodname + "] failed: " + ex.Message, ex!);
            return new DatabaseAccessorException("W4069-14: database method [" + methodname + "] failed.", ex);
        }
    }//class BRIVOTECDatabaseAccessor
}
