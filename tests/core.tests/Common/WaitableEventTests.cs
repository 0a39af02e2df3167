/*
 * Checks that a wait handle fetched before Complete and Wait is still signalled afterwards. It
 * also checks that AsyncWaitHandle, read again after the wait, is signalled.
 */
using Common.Stateful;
using Xunit;

namespace core.tests.Common;

public class WaitableEventTests
{
    private class Request : WaitableEventAsyncResult { }

    [Fact]
    public void TheWaitHandleTakenBeforeAWaitStaysUsableAfterIt()
    {
        var request = new Request();
        var handle = request.AsyncWaitHandle;
        request.Complete();
        request.Wait();

        Assert.True(handle.WaitOne(0));
        Assert.True(request.AsyncWaitHandle.WaitOne(0));
    }
}
