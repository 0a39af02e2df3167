/*
 * Integration tests against the SQL2DB engine, each on fresh container files in the temporary
 * folder. NewContainer makes a connection string for a new file, Install creates the repository
 * schema through DRATAVELDatabaseFactory, and Accessor calls the stored procedures as a named
 * user. The tests cover reinstalling, certificate sign-in, attachments, the job cycle, replication
 * between two containers, backup files and access control. Dispose unmounts first, so the pool and
 * the block devices are released before the files are deleted.
 */
using System.Data;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Common.Data;
using Newtonsoft.Json;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Jobs;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Replication;
using DRATAVEL.Replication.Data;
using DRATAVEL.Security;
using DRATAVEL.Serialization;
using DRATAVEL.SQL;
using global::SQL2DB.BlockDevices;
using global::SQL2DB.Client;
using Xunit;

namespace core.tests.DRATAVEL;

/// <summary>
/// The repository schema installed through DRATAVELDatabaseFactory into new containers of the
/// SQL2DB engine (stubs/libdb), and its procedures called through DRATAVELDatabaseAccessor as the
/// routes call them.
/// </summary>
[Collection("SQL2DB engine")]
public class DatabaseSchemaTests : IDisposable
{
    /// <summary>
    /// Container and backup files created by the test, deleted in Dispose.
    /// </summary>
    private readonly List<string> _files = new();

    public void Dispose()
    {
        Unmount();
        foreach (var file in _files)
            File.Delete(file);
    }

    private static void Unmount()
    {
        // Pooled connections are cleared before the block devices are cleaned up, so no open
        // connection still uses a device that is removed.
        ConnectionPool.Instance.Clear();
        BlockDeviceManager.Cleanup();
    }

    private string NewContainer()
    {
        // A GUID in the file name gives every container its own file, so tests never share state.
        var file = Path.Combine(Path.GetTempPath(), "cube-" + Guid.NewGuid().ToString("N") + ".vdb");
        _files.Add(file);
        // Detects the database drivers before the connection string is used.
        DbProviderDetector.DetectDrivers();
        return $"Provider=VDB;Data Source={file};Initial Catalog=cube;BlockDeviceDriver=cs:";
    }

    private static Func<IDbConnection> Install(string cs)
    {
        var factory = new DRATAVELDatabaseFactory(cs);
        // On a new container the factory must have installed the schema itself.
        Assert.True(factory.WasSchemaInstalled);
        // Returns the factory's method, so every call opens a new connection.
        return factory.GetConnection;
    }

    private static DRATAVELDatabaseAccessor Accessor(Func<IDbConnection> connections, string username)
    {
        // Each ticket is marked authenticated; the user name alone decides the role, such as
        // "supervisor" or "job-manager" in these tests.
        return new DRATAVELDatabaseAccessor(connections, new AuthorizationTicket { UserName = username, IsAuthenticated = true });
    }

    [Fact]
    public void SchemaIsInstalledIntoANewContainerAndFoundInstalledAfterReopening()
    {
        var cs = NewContainer();
        var connections = Install(cs);
        var schema = new DRATAVELDatabaseSchema();
        var installed = new List<string>();
        using (var db = new DbCommandContext(connections(), true))
        {
            db.PrepareSQL("SELECT TableName FROM SYSTEM_TABLES");
            using (var reader = db.Command.ExecuteReader())
                while (reader.Read())
                    installed.Add(reader.GetString(0));
            db.PrepareSQL("SELECT ProcedureName FROM SYSTEM_PROCEDURES");
            using (var reader = db.Command.ExecuteReader())
                while (reader.Read())
                    installed.Add(reader.GetString(0));
        }
        // Every object the schema defines must appear among the installed tables and procedures;
        // extra system objects are allowed.
        Assert.Empty(schema.Objects.Select(o => o.Name).Except(installed));
        // Unmounting forces the second install to read the schema back from the file rather than
        // from open state.
        Unmount();

        var again = new SqlSchemaInstaller(DbConnectionFactory.GetBinding(cs).GetSchemaHost()).Install(schema);

        // A second install against the same container creates and updates nothing.
        Assert.Equal(0, again.NumberOfElementsCreated + again.NumberOfElementsUpdated);
        // A new factory on the reopened container still works: a supervisor Status call returns
        // exactly one StorageStatus.
        Assert.IsType<StorageStatus>(Accessor(Install(cs), "supervisor").Status(new StatusRequest()).Items.Single());
    }

    [Fact]
    public void CertificateUserAuthenticatesAttachesAndQueries()
    {
        var connections = Install(NewContainer());
        var supervisor = Accessor(connections, "supervisor");
        using var rsa = RSA.Create(2048);
        // The certificate is valid from a day ago to a day ahead, so the current time is inside
        // its validity.
        using var certificate = new CertificateRequest("CN=alice", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var parameters = CertificateConverter.PopulateCertificateParameters(certificate, new AuthRequestParameters { ClientIP = "127.0.0.1" });
        // Registering the same certificate twice returns the same CertificateID.
        Assert.Equal(supervisor.CertificateRegister(parameters).CertificateID, supervisor.CertificateRegister(parameters).CertificateID);

        // CUBE_AUTH: the challenge stores verifier and token, the verifier releases the token once
        var verifier = RandomNumberGenerator.GetBytes(32);
        var token = RandomNumberGenerator.GetBytes(16).ToBase32();
        supervisor.AuthRequest(verifier, token, parameters);
        Assert.Equal(token, supervisor.AuthValidate(verifier).AccessToken);
        // A verifier can be redeemed only once; the second attempt throws.
        Assert.Throws<ApplicationException>(() => supervisor.AuthValidate(verifier));
        var ticket = supervisor.AuthCheck(token);
        // The user name is the certificate's name plus "/" and its key identifier.
        Assert.Equal("alice/" + parameters.KeyIdentifier, ticket.UserName);
        Assert.Equal(parameters.KeyIdentifier, ticket.KeyIdentifier);

        // This accessor acts as the certificate user, using the ticket that AuthCheck returned.
        var user = new DRATAVELDatabaseAccessor(connections, ticket);
        var anchor = "anchor".ToSHA256();
        var content = "attached".ToUTF8();
        var p = new AttachParameters { ActionCode = AttachAction.Attach, Content = content, ContentKey = content.ToSHA256(), ContentType = "text/plain", Index = "1" };
        Assert.Equal(AttachDisposition.Inserted, user.Attach(anchor, p, null).Disposition);
        // Attaching identical parameters again selects the stored row instead of inserting a
        // second one.
        Assert.Equal(AttachDisposition.Selected, user.Attach(anchor, p, null).Disposition);

        var found = user.Query(anchor, new QueryParameters { Direction = QueryDirection.Forward }).Attachments.Single();
        Assert.Equal(content, found.Content);
        Assert.Equal("text/plain", found.ContentType);
        // Status lists the session that belongs to the ticket.
        Assert.Equal(ticket.SessionIdentifier, user.Status(new StatusRequest()).Items.OfType<SessionStatus>().Single().SessionIdentifier);
        var attachmentkey = new AttachmentSerializer().ComputeAttachmentKey(anchor, p);
        // An attachment with no named policy is held by the user's default policy, "username:".
        Assert.Equal(parameters.UserName + ":", user.RetentionControl(attachmentkey, RetentionAction.Inquiry, null, RetentionKind.Attachment).Entries.Single().PolicyName);
    }

    [Fact]
    public void JobsAreFetchedAndReportedAsTheJobManagerCallsThem()
    {
        var connections = Install(NewContainer());
        var user = Accessor(connections, "bob");
        var jobs = Accessor(connections, "job-manager");
        var key = "kept".ToUTF8().ToSHA256();
        // Records the content as placed in the local cache container "cache" with size 4.
        user.ContentReport(key, ContentEventCode.LocalCacheInserted, 4, "cache");
        user.RetentionControl(key, RetentionAction.Retain, "g");
        user.RetentionControl(key, RetentionAction.Retain, null);
        // After the group retention is removed, the default retention set with null still holds.
        user.RetentionControl(key, RetentionAction.Unretain, "g");

        // PolicyCollect: the content is still retained by the default policy
        var collect = jobs.JobFetch(default, 1).Jobs.Single();
        Assert.Equal("PolicyCollect", collect.JobType);
        jobs.RetentionCollect(collect.SubjectID);
        jobs.JobReport(new JobResult { JobID = collect.JobID });
        // Once reported, the job is not fetched again at its due time.
        Assert.Empty(jobs.JobFetch(collect.DueTime, 1).Jobs);

        // Removing the last retention schedules another PolicyCollect.
        user.RetentionControl(key, RetentionAction.Unretain, null);
        collect = jobs.JobFetch(collect.DueTime, 1).Jobs.Single();
        jobs.RetentionCollect(collect.SubjectID);
        jobs.JobReport(new JobResult { JobID = collect.JobID });

        // ContentCleanup: no retention left, the content leaves the local cache
        var cleanup = jobs.JobFetch(collect.DueTime, 1).Jobs.Single();
        Assert.Equal("ContentCleanup", cleanup.JobType);
        var content = jobs.ContentInfo(cleanup.SubjectID, null);
        Assert.Equal(key, content.ContentKey);
        // Retentions is null, not an empty list, when nothing retains the content.
        Assert.Null(content.Retentions);
        // After the cache deletion is reported, LocalState is 0.
        Assert.Equal(0, jobs.ContentReport(key, ContentEventCode.LocalCacheDeleted, containeruri: "cache").LocalState);
        jobs.JobReport(new JobResult { JobID = cleanup.JobID, ErrorMessage = "reported" });
        // A report that carries an ErrorMessage still removes the job; nothing is left to fetch.
        Assert.Empty(jobs.JobFetch(default, 1).Jobs);
    }

    public class UnreachableDispatcher : DispatchProxy
    {
        /// <summary>
        /// Every call made through this proxy throws InvalidOperationException.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) => throw new InvalidOperationException("database unreachable");
    }

    [Fact]
    public void AFailedJobFetchLeavesTheJobManagerIdle()
    {
        // DispatchProxy.Create builds an IWebDispatcher whose calls all go to Invoke, so every job
        // fetch fails.
        var manager = new CUBE4453JobManager(DispatchProxy.Create<IWebDispatcher, UnreachableDispatcher>());
        manager.Start();
        // Synchronize must finish within 10 seconds even though every fetch fails.
        Assert.True(manager.Synchronize().Wait(TimeSpan.FromSeconds(10)));
        manager.Dispose();
    }

    [Fact]
    public void ReplicationReadIsWrittenIntoASecondContainerAndReadBackEqual()
    {
        var source = Install(NewContainer());
        var target = Install(NewContainer());
        var user = Accessor(source, "erin");
        var anchor = "replicated".ToSHA256();
        foreach (var text in new[] { "one", "two" })
        {
            var content = text.ToUTF8();
            user.Attach(anchor, new AttachParameters
            {
                ActionCode = AttachAction.Attach, Content = content, ContentKey = content.ToSHA256(), ContentType = "text/plain", Index = text,
                AccessControl = new AttachmentAccessControl { Entries = [new AccessControlEntry { UserName = "frank", Privilege = AccessPrivilege.Read }] }
            }, null);
        }
        var put = "put".ToUTF8().ToSHA256();
        user.ContentReport(put, ContentEventCode.LocalCacheInserted, 3, "cache");
        user.RetentionControl(put, RetentionAction.Retain, "archive");

        // The reader is built on the source container's connection factory.
        var reader = new CUBE4456ReplicationReader(source);
        var read = reader.ReplicationRead(new ReplicationReadParameters());
        Assert.False(read.Trailer.IsEffective);
        // The first read's trailer is not effective; reading again with the RID it returned gives
        // an effective trailer.
        Assert.True(reader.ReplicationRead(new ReplicationReadParameters { RID = read.RID }).Trailer.IsEffective);
        new CUBE4456ReplicationWriter(target).Write(new ReplicationWriteParameters { Records = read.Records });
        var back = new CUBE4456ReplicationReader(target).ReplicationRead(new ReplicationReadParameters());

        // Records are compared by their JSON form, in order, so every field read from the target
        // must match the source.
        Assert.Equal(read.Records.Select(JsonConvert.SerializeObject), back.Records.Select(JsonConvert.SerializeObject));
        // Counts by record type: 2 attachment, 2 access-control and 3 retention records.
        Assert.Equal([2, 2, 3], new[] { read.Records.OfType<AttachmentReplicationRecord>().Count(), read.Records.OfType<AccessControlReplicationRecord>().Count(), read.Records.OfType<RetentionReplicationRecord>().Count() });
        // Both containers report the same LastModified once the records have been written.
        Assert.Equal(Accessor(source, "erin").ReplicationStatus(null, null).LastModified, Accessor(target, "erin").ReplicationStatus(null, null).LastModified);
    }

    [Fact]
    public async Task BackupReadsAnchorsJournaledOutOfTimestampOrder()
    {
        var source = Install(NewContainer());
        var target = Install(NewContainer());
        var user = Accessor(source, "erin");
        var anchors = new[] { "earlier".ToSHA256(), "later".ToSHA256() };
        foreach (var anchor in anchors)
            user.Attach(anchor, new AttachParameters { ActionCode = AttachAction.Attach, Content = anchor, ContentKey = anchor.ToSHA256(), ContentType = "text/plain", Index = "1" }, null);
        // the later change journaled first, as parallel uploads do
        foreach (var anchor in anchors.Reverse())
            new CUBE4456ReplicationWriter(target).Write(new ReplicationWriteParameters { Records = new CUBE4456ReplicationReader(source)
                .ReplicationRead(new ReplicationReadParameters { EntityKind = ReplicationEntityKind.Anchor, EntityKey = anchor }).Records });

        var file = Path.Combine(Path.GetTempPath(), "cube-" + Guid.NewGuid().ToString("N") + ".bup");
        _files.Add(file);
        await BackupOperations.Backup(target, file);

        using var bup = new CUBE4711BackupFile();
        await bup.Open(file);
        // The backup file's LastRTS equals the target's LastModified.
        Assert.Equal(Accessor(target, "erin").ReplicationStatus(null, null).LastModified, bup.LastRTS);
        var first = new CUBE4456ReplicationReader(target).ReplicationRead(new ReplicationReadParameters { MaxCount = 1 });
        var next = new CUBE4456ReplicationReader(target).ReplicationRead(new ReplicationReadParameters { MaxCount = 1, RID = first.RID });
        // Reading one record at a time, chained by RID, returns "earlier" before "later", against
        // the order in which they were journaled.
        Assert.Equal(anchors, new[] { first, next }.Select(r => r.Records.OfType<AnchorReplicationRecord>().Single().AnchorKey));
    }

    [Fact]
    public async Task ABackupFileRefusesAFrameOfAnotherStorage()
    {
        var file = Path.Combine(Path.GetTempPath(), "cube-" + Guid.NewGuid().ToString("N") + ".bup");
        _files.Add(file);
        var t1 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Builds an effective frame with one anchor record. Its storage key is the hash of the
        // storage name, and it covers AfterRTS to LastRTS.
        ReplicationReadResult Frame(string storage, DateTime after, DateTime last) => new()
        {
            Header = new ReplicationHeader { StorageKey = storage.ToSHA256(), IsEffective = true, AfterRTS = after },
            Records = [new AnchorReplicationRecord { AnchorKey = storage.ToSHA256(), RTS = last }],
            Trailer = new ReplicationTrailer { RID = 1, LastRTS = last, IsEffective = true },
        };
        using (var bup = new CUBE4711BackupFile())
        {
            await bup.Open(file);
            // The first frame, from storage "a", is written into a new file.
            await bup.Write(Frame("a", default, t1));
        }
        var length = new FileInfo(file).Length;

        using (var bup = new CUBE4711BackupFile())
        {
            await bup.Open(file);
            // A second frame from storage "b" follows on in time but is refused with E4712-18.
            Assert.Contains("E4712-18", (await Assert.ThrowsAnyAsync<Exception>(() => bup.Write(Frame("b", t1, t1.AddMinutes(1))))).Message);
        }
        // The file length is unchanged, so the refused frame wrote nothing.
        Assert.Equal(length, new FileInfo(file).Length);
    }

    [Fact]
    public void AnInquiryWithPermissionsGrantsNothing()
    {
        var records = new AccessControlParser().WithSource("<AccessControl><inquire name=\"bob\" permissions=\"ContentWrite\" /></AccessControl>".ToUTF8()).Records;
        // An inquire element that carries permissions still parses to a single query record.
        Assert.True(Assert.Single(records).IsQuery);
    }

    [Fact]
    public void PublicGrantOpensReadingToSignedInUsersButNotToAnonymous()
    {
        var supervisor = Accessor(Install(NewContainer()), "supervisor");
        // the grant the setup's Grant Public Access registers
        supervisor.Manifest(new AccessControlParser().WithSource("<AccessControl><grant name=\"public\" access=\"read\" /></AccessControl>".ToUTF8()).Records);
        // The access check reads its grants through a SupervisorFCC whose DA is the supervisor
        // accessor.
        var access = new CubeHostAccessControl(new SupervisorFCC { DA = supervisor });

        Assert.True(access.CheckAccess(new AuthorizationTicket { UserName = "bob/KEY1", IsAuthenticated = true }, PermissionLevel.AttachmentRead));
        // The "anonymous" ticket is not authenticated, so the public grant does not give it read
        // access.
        Assert.False(access.CheckAccess(new AuthorizationTicket { UserName = "anonymous" }, PermissionLevel.AttachmentRead));
    }
}
