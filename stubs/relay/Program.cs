// Stand-in for a remote CUBE.NET relay (the relay endpoints of CubeNetRelayEndpoints and of
// "crrp:NAME?r=HOST:PORT" locators), which cannot be had here: a BRIVOTEC internet adapter that
// listens on 127.0.0.1:<port>, publishes there and lets every peer look up and publish services.
// Its key is a self-signed certificate written to relay.pfx in the current folder.
// usage: dotnet run --project stubs/relay -- PORT
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Sockets;
using BRIVOTEC.Security;

var endpoint = new IPEndPoint(IPAddress.Loopback, int.Parse(args[0]));
CubeNetSecurityProvider.DefaultSecurityDirectory = Environment.CurrentDirectory;
using (var rsa = RSA.Create(2048))
{
    using var cert = new CertificateRequest("CN=relay", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    File.WriteAllBytes("relay.pfx", cert.Export(X509ContentType.Pkcs12, string.Empty));
    Console.WriteLine("relay certificate " + cert.Thumbprint);
}
var key = NetworkAddressManager.Security.CreatePublicKey("relay.pfx");
using var relay = new InternetNetworkAdapter { LocalAddress = NetworkAddressManager.ComputeAddress("relay", key) };
relay.Bind(endpoint);
relay.Bind(endpoint, BindAction.Publish);
relay.ACL.AddEntry(CredentialSelectorFactory.CreatePublicSelector(true), "read");
relay.ACL.AddEntry(CredentialSelectorFactory.CreatePublicSelector(true), "write");
Console.WriteLine($"relay listening on {endpoint}; ENTER stops it");
Console.ReadLine();
