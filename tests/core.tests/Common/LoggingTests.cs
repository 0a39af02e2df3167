/*
 * Tests logging through contexts and followers: a message reaches a follower of the default
 * context, the console follower prints it in extended format, and a message below the context's
 * minimum severity reaches no follower. The test that swaps Console.Out runs in the "console"
 * collection, which is not run in parallel.
 */
using Common;
using Common.Logging;
using Xunit;

namespace core.tests.Common;

/// <summary>
/// Tests that set Console's streams run apart from the others, one at a time.
/// </summary>
[CollectionDefinition("console", DisableParallelization = true)]
public class ConsoleCollection
{
}

[Collection("console")]
public class LoggingTests
{
    [Fact]
    public void SubmittedMessageReachesFollowerOfDefaultContext()
    {
        // As the programs start: a follower is added to the default context.
        var capture = new CaptureFollower();
        // The default context is shared, so the capture may see other messages. The check below
        // therefore picks this message by its header.
        LogContext.Default.AddFollower(capture);

        Log.CreateWarning().WithHeader("W9901-01: {0} reached", "header").WithData("data text").Submit();

        var message = Assert.Single(capture.Read(), m => m.Header == "W9901-01: header reached");
        Assert.Equal(LogSeverity.warning, message.Severity);
        Assert.Equal("data text", Assert.Single(message.Body).Content);
    }

    [Fact]
    public void ConsoleFollowerPrintsHeaderAndDataInExtendedFormat()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            // The exclusive context is created for this test and ends with the using block.
            using (var context = LogContextFactory.CreateExclusiveContext(this))
            {
                context.AddFollower(new ConsoleLogFollower { Format = LogPrinterFormat.extended });
                // The data's "\r\n" is printed as Environment.NewLine.
                Log.CreateError().WithHeader("E9901-02: console header").WithData("first line\r\nsecond line").Submit();
            }
        }
        finally
        {
            // The console writer is restored even when logging fails.
            Console.SetOut(previous);
        }

        var text = output.ToString();
        Assert.Contains("E9901-02: console header", text);
        Assert.Contains("first line" + Environment.NewLine + "second line", text);
    }

    [Fact]
    public void MessageBelowMinimumSeverityReachesNoFollower()
    {
        var capture = new CaptureFollower();
        using (var context = LogContextFactory.CreateExclusiveContext(this))
        {
            context.AddFollower(capture);
            // The minimum is information, so Debug is dropped while Information gets through.
            context.MinimumSeverity = LogSeverity.information;

            Log.Debug("M9901-03: below the minimum");
            Log.Information("M9901-04: at the minimum");
        }

        Assert.Equal(new[] { "M9901-04: at the minimum" }, capture.Read().Select(m => m.Header));
    }
}
