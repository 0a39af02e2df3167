/*
 * Checks that reading Response before the request's only element is complete throws
 * InvalidOperationException. It also checks that this failed read does not stop Response from
 * returning exactly one content entry once SetComplete has been called.
 */
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Services.Resolver.Contexts;
using Xunit;

namespace core.tests.BRIVOTEC;

public class RequestContextTests
{
    [Fact]
    public void AResponseReadBeforeCompletionCanBeReadOnceTheRequestCompletes()
    {
        var element = new ElementContext(new ServiceResolverElement { ServiceName = "svc" });
        var context = new RequestContext(new NetworkStatusMessage(), new[] { element });

        Assert.Throws<InvalidOperationException>(() => context.Response);
        element.SetComplete();

        Assert.Single(context.Response.Contents);
    }
}
