/*
 * Checks that the serializer round-trips request and response types. Each value is written to a
 * memory stream by one serializer instance and read back by a fresh one. The first test covers
 * query messages with nested attachments and signatures, including fields left unset. The second
 * reads a status response back as object and expects it to come out as its own type with its mixed
 * items intact. It also checks that serializing a PermissionUserInfo throws ArgumentException.
 */
using DRATAVEL.Data;
using DRATAVEL.Serialization;
using Serialization.S4450;
using Xunit;

namespace core.tests.DRATAVEL;

public class SELRARIASerializerTests
{
    // As CubeHttpClient.TransactAPI_HTTP: the request serialized into a buffer, the reply read
    // back from the response stream as the expected type.
    static R Transact<Q, R>(Q input)
    {
        using var buffer = new MemoryStream();
        new SELRARIASerializer().SerializeToStream(buffer, input);
        // Rewinds so the reader starts at the first byte; left at the end, the stream would give
        // the reader nothing.
        buffer.Position = 0;
        return new SELRARIASerializer().DeserializeFromStream<R>(buffer);
    }

    [Fact]
    public void QueryRequestAndResponseRoundTrip()
    {
        var anchor = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        var after = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var request = new QueryRequest(anchor, new QueryParameters { After = after, ContentType = "text/plain", Direction = QueryDirection.Forward, Fetch = 7 });

        var q = Transact<QueryRequest, QueryRequest>(request);

        Assert.Equal(anchor, q.AnchorKey);
        // WantContent is never set here, so this checks that the value the request carries on its
        // own survives the trip.
        Assert.True(q.WantContent);
        Assert.Equal(after, q.Parameters.After);
        // Before was left unset and must come back as default(DateTime).
        Assert.Equal(default, q.Parameters.Before);
        Assert.Equal("text/plain", q.Parameters.ContentType);
        // An unset ContentIndex must stay null rather than come back as some empty value.
        Assert.Null(q.Parameters.ContentIndex);
        Assert.Equal(QueryDirection.Forward, q.Parameters.Direction);
        Assert.Equal(7, q.Parameters.Fetch);

        // One full record (key, type, time, one signature) and one sparse failed record with only
        // a message, so both shapes are covered.
        var response = new QueryResponse
        {
            AnchorKey = anchor,
            Attachments =
            [
                new AttachResult { Disposition = AttachDisposition.Inserted, ContentKey = [1, 2, 3], ContentType = "text/plain", InsertTime = after,
                    Signatures = [new AttachmentSignature { Method = SignatureMethod.P4689, UserName = "alice", VerifyData = [9] }] },
                new AttachResult { Disposition = AttachDisposition.Failed, ErrorMessage = "E1-01: failed." },
            ],
        };

        var r = Transact<QueryResponse, QueryResponse>(response);

        Assert.Equal(anchor, r.AnchorKey);
        Assert.Equal(2, r.Attachments.Count);
        Assert.Equal(AttachDisposition.Inserted, r.Attachments[0].Disposition);
        Assert.Equal(new byte[] { 1, 2, 3 }, r.Attachments[0].ContentKey);
        Assert.Equal(after, r.Attachments[0].InsertTime);
        Assert.Equal("alice", r.Attachments[0].Signatures.Single().UserName);
        Assert.Equal(SignatureMethod.P4689, r.Attachments[0].Signatures[0].Method);
        Assert.Equal("E1-01: failed.", r.Attachments[1].ErrorMessage);
        // The failed attachment had no signatures, so the list must come back null, not empty.
        Assert.Null(r.Attachments[1].Signatures);
    }

    [Fact]
    public void StatusRecordsTravelInResponseItemsAndUnknownTypesAreRefused()
    {
        var response = new StatusResponse
        {
            UPN = "alice",
            Items =
            [
                new RepositoryStatus { Location = "https://localhost:4712/", Services = ["cube/people-4981"], Kind = RepositoryKind.Standard },
                new RetentionStatus { PolicyOwner = "alice", StorageGroup = "G1" },
                new ErrorIndication { ErrorMessage = "E2-02: no." },
            ],
        };

        // Asked for as object, the stream itself must carry enough type information for the reader
        // to rebuild a StatusResponse.
        var r = Transact<StatusResponse, object>(response);

        var status = Assert.IsType<StatusResponse>(r);
        Assert.Equal("alice", status.UPN);
        // Items holds different record types; casting each element checks that its concrete type
        // survived.
        Assert.Equal(["https://localhost:4712/", "cube/people-4981"], new[] { ((RepositoryStatus)status.Items[0]).Location, ((RepositoryStatus)status.Items[0]).Services.Single() });
        // PolicyName is never assigned; the assertion expects it built from owner and group with a
        // colon, so "alice" and "G1" give "alice:G1".
        Assert.Equal("alice:G1", Assert.IsType<RetentionStatus>(status.Items[1]).PolicyName);
        Assert.Equal("E2-02: no.", Assert.IsType<ErrorIndication>(status.Items[2]).ErrorMessage);

        // The refusal comes at serialization, before any stream is involved.
        Assert.Throws<ArgumentException>(() => new SELRARIASerializer().SerializeToArray(new PermissionUserInfo()));
    }
}
