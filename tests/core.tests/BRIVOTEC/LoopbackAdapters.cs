using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Sockets;
using BRIVOTEC.Security;

namespace core.tests.BRIVOTEC;

/// <summary>
/// Internet adapters on loopback ports, each with its own key from a PFX written here into the
/// security directory the provider reads its key containers from.
/// </summary>
internal sealed class LoopbackAdapters : IDisposable, IAsyncDisposable
{
    private static readonly string SecurityDirectory = CreateSecurityDirectory();
    private readonly List<IDisposable> _disposables = new();

    private static string CreateSecurityDirectory()
    {
        var d = Path.Combine(Path.GetTempPath(), "brivotec-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        CubeNetSecurityProvider.DefaultSecurityDirectory = d;
        return d;
    }

    public T Add<T>(T d) where T : IDisposable
    {
        _disposables.Add(d);
        return d;
    }

    public void Dispose()
    {
        foreach (var d in Enumerable.Reverse(_disposables))
            d.Dispose();
    }

    // An awaited adapter operation may resume the test on the adapters' completion worker, which
    // their disposal waits for: leave that thread first.
    public async ValueTask DisposeAsync()
    {
        await Task.Yield();
        Dispose();
    }

    public InternetNetworkAdapter Create(string prefix)
    {
        var name = prefix + Guid.NewGuid().ToString("N").Substring(0, 6);
        using (var rsa = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllBytes(Path.Combine(SecurityDirectory, name + ".pfx"), cert.Export(X509ContentType.Pkcs12, string.Empty));
        }
        var key = NetworkAddressManager.Security.CreatePublicKey(name + ".pfx");
        return Add(new InternetNetworkAdapter { LocalAddress = NetworkAddressManager.ComputeAddress(name, key) });
    }

    public static IPEndPoint FreeEndpoint()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var ep = (IPEndPoint)l.LocalEndpoint;
        l.Stop();
        return ep;
    }

    /// <summary>
    /// The listener publishes its endpoint, so lookups from the connecting adapter reach its
    /// resolver; "read" lets the connecting adapter look names up there.
    /// </summary>
    public static void Connect(InternetNetworkAdapter listener, InternetNetworkAdapter connecting, bool grantread = true)
    {
        var ep = FreeEndpoint();
        listener.Bind(ep);
        listener.Bind(ep, BindAction.Publish);
        if (grantread)
            listener.ACL.AddEntry(CredentialSelectorFactory.CreateSelector(connecting.LocalAddress.PublicKey), "read");
        connecting.Bind(ep, BindAction.Connect);
        connecting.WaitForConnections(10).Wait();
    }
}
