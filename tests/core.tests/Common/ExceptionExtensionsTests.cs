using System.Reflection;
using System.Runtime.CompilerServices;
using Common;
using Common.Logging;
using Xunit;

namespace core.tests.Common;

public class ExceptionExtensionsTests
{
    [Fact]
    public void LoggedExceptionStartsWithSummaryOfItsChain()
    {
        var error = new ApplicationException("E1: outer failed.", new IOException("E2: disk full."));

        var content = (LogMessageTextContent)new LogContentConverter().ConvertToLogContent(error);

        Assert.StartsWith("E1: outer failed.\nE2: disk full." + Environment.NewLine, content.Text);
    }

    [Fact]
    public void SummaryReadBackBecomesInnerChain()
    {
        var remote = new AggregateException("E3: batch failed.", new IOException("E4: disk"), new InvalidOperationException("E5: state"));
        string text = remote.ToSummaryString();
        Assert.Equal("E3: batch failed.\nE4: disk\nE5: state", text);

        var local = new InvalidOperationException("E6: call failed.").ParseSummaryErrorMessage(text + "\r\n", typeof(IOException));

        Assert.IsType<InvalidOperationException>(local);
        Assert.Equal("E6: call failed.\nE3: batch failed.\nE4: disk\nE5: state", local.ToSummaryString());
        Assert.IsType<IOException>(local.InnerException.InnerException);

        Assert.Null(((Exception)null).ToSummaryString());
        var bare = ExceptionExtensions.ParseSummaryErrorMessage(null, "E7: remote", null);
        Assert.IsType<ApplicationException>(bare);
        Assert.Equal("E7: remote", bare.Message);
    }

    [Fact]
    public void PruneUnwrapsSingleWrappersOnly()
    {
        var io = new IOException("E8: disk");
        Assert.Same(io, new AggregateException(new AggregateException(new TargetInvocationException(io))).PruneToSignificant());

        var two = new AggregateException(io, new IOException("E9: other"));
        Assert.Same(two, two.PruneToSignificant());
    }

    [Fact]
    public void RethrowKeepsOriginalFrames()
    {
        Exception caught = null;
        try
        {
            try { Fail(); }
            catch (Exception e) { throw e.PreserveStackTrace(); }
        }
        catch (Exception e) { caught = e; }

        Assert.Contains(nameof(Fail), caught.StackTrace);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Fail() => throw new InvalidOperationException("E10: thrown here.");
}
