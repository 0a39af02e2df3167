/*
 * Registers an in-process source that answers every query with a single sample object, then starts
 * a named-pipe provider and a proxy to it inside the same process. The proxy is polled until it
 * connects. A query then travels through the pipe and back, and every field of the returned object
 * is compared with the sample. On the same proxy, a query for an unknown path must come back as an
 * error result, and a later "Sources" query must still list the registered "sample" key.
 */
using System.Diagnostics;
using MIF;
using MIF.Data;
using MIF.Monitor;
using MIF.Provider;
using MIF.Reader;
using Xunit;

namespace core.tests.MIF;

public class MINamedPipeTests
{
    /// <summary>
    /// Covers many field kinds so that each one's serialization is exercised; Missing is never
    /// assigned, so the round trip must keep it null.
    /// </summary>
    public class SampleMI
    {
        public string Name;
        public int Count;
        public long Size;
        public DateTime Time;
        public byte[] Data;
        public List<string> Lines;
        public bool Flag;
        public Exception Error;
        public double Ratio;
        public TimeSpan Span;
        public string Missing;
    }

    private class SampleSource : IMISource
    {
        public Task<MIResult> Query(MIQuery query)
        {
            // Size is 2^40, beyond the int range, so a value narrowed on the way would fail the
            // check below.
            var item = new SampleMI
            {
                Name = "alpha", Count = 7, Size = 1L << 40, Time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
                Data = new byte[] { 1, 2, 3 }, Lines = new List<string> { "a", "b" }, Flag = true,
                Error = new InvalidOperationException("broken", new ArgumentException("inner")), Ratio = 0.25, Span = TimeSpan.FromMinutes(3),
            };
            return Task.FromResult(new MIResult { Origin = "sample" }.WithRecordSet(MIRecordSetFactory.Create("Samples", new[] { item })));
        }
    }

    [Fact]
    public async Task QueryRoundTripsOverNamedPipe()
    {
        MIManager.Instance.Register(new SampleSource(), new MISourceParameters { Key = "sample" });
        using var provider = new MINamedPipeProvider();
        provider.Start();
        var process = Process.GetCurrentProcess();
        using var proxy = new MINamedPipeProxy(process.Id, provider.PipeName, process);
        proxy.Start();
        // Polls at most 100 times with a 50 ms wait each, so the connection gets about five
        // seconds to come up.
        for (int i = 0; i < 100 && !proxy.IsConnected; i++) await Task.Delay(50);
        Assert.True(proxy.IsConnected, "proxy connected");
        // Both ends run in this process, so the remote status must report this process's own id.
        Assert.Equal(process.Id, proxy.RemoteStatus.ProcessID);

        var result = await proxy.Query(new MIQuery("sample")).WaitAsync(TimeSpan.FromSeconds(10));

        var reader = new MIResultReader().WithResult(result);
        var record = Assert.Single(reader.GetRecords<SampleMI>());
        // Null entries are dropped from the record's path; what remains must be just the key the
        // source was registered under.
        Assert.Equal(new[] { "sample" }, record.Path.Where(p => p != null));
        var s = record.Result;
        Assert.Equal(("alpha", 7, 1L << 40, new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc)), (s.Name, s.Count, s.Size, s.Time));
        Assert.Equal(new byte[] { 1, 2, 3 }, s.Data);
        Assert.Equal(new[] { "a", "b" }, s.Lines);
        Assert.True(s.Flag);
        Assert.Equal((0.25, TimeSpan.FromMinutes(3)), (s.Ratio, s.Span));
        Assert.Null(s.Missing);
        Assert.Contains("broken", s.Error.Message);
        // The error arrives as an AggregateException whose single inner exception carries the
        // inner message.
        Assert.Contains("inner", Assert.Single(((AggregateException)s.Error).InnerExceptions).Message);

        // an unknown path comes back as an error result, and the connection stays usable
        var failed = await proxy.Query(new MIQuery("nowhere")).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("E4109-04", failed.ErrorMessage);
        var sources = await proxy.Query(new MIQuery("Sources")).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains(new MIResultReader().WithResult(sources).GetRecords<MIComponent>(), r => r.Result.Key == "sample");
    }
}
