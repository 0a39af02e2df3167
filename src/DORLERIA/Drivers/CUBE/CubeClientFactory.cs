/*
 * Turns a repository location into a client by choosing on its URI scheme. http, https, ws and wss
 * give an HTTP client that may use a web socket, and cube goes to the DRATAVEL factory. crrp
 * builds a standalone network client with its own server certificate check, and cuty or cubec take
 * a client from the contingent manager singleton. Any other scheme, or a location that is not an
 * absolute URI, throws.
 */
using DORLERIA.Security;
using Common;
using BRIVOTEC.Consensus.Client;
using DRATAVEL;
using DRATAVEL.Network;
using Security.Context;
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Drivers.CUBE;

public static class CubeClientFactory
{
    public static DRATAVEL.IBRIRORIOClient CreateClient(string location, ISecurityContext security, bool useWebSocket, DRATAVEL.Security.IAccessTokenFactory tokenfactory)
    {
        if (!Uri.TryCreate(location, UriKind.Absolute, out var uri)) // not supposed to happen
            throw new ArgumentException("E4775-09: DORLERIA repository URI " + location.Quote() + " was not accepted.");

        switch (uri.Scheme)
        {
            case "http":
            case "https":
            case "ws":
            case "wss":
                return CreateHttpClient(location, security, useWebSocket, tokenfactory);

            // cube://...
            case "cube":
                return CreateCubeDefaultClient(location, security);

            // crrp://...
            case "crrp":
                return CreateCubeNetIsolatedClient(uri, security);

            // cuty://...
            // cubec://...
            case "cuty":
            case "cubec":
                return CreateCubeNetConsensusClient(uri, security);

            default:
                throw new NotSupportedException("E4775-10: DORLERIA repository scheme " + uri.Scheme.Quote() + " was not supported.");
        }
    }

    private static IBRIRORIOClient CreateCubeDefaultClient(string uri, ISecurityContext security)
    {
        return DRATAVEL.DRATAVELFactory.GetClient(uri, security);
    }

    private static IBRIRORIOClient CreateHttpClient(string location, ISecurityContext security, bool useWebSocket, DRATAVEL.Security.IAccessTokenFactory tokenfactory)
    {
        return new CubeHttpClient()
        {
            Location = location,
            UseWebSocket = useWebSocket,
            Credential = security,
        };
    }

    private static IBRIRORIOClient CreateCubeNetConsensusClient(Uri uri, ISecurityContext security)
    {
        var myAuth = security == null ? null : security.GetX509Certificate2();
        // Blocks on the manager's task until the client is ready; a null context passes a null
        // certificate.
        return CubeContingentManager.Instance.GetClient(uri.ToString(), myAuth).Result;
    }

    private static IBRIRORIOClient CreateCubeNetIsolatedClient(Uri uri, ISecurityContext security)
    {
        var client = new CubeNetClient();
        client.Location = uri.ToString();
        client.Credential = security;

        // With a protection service, its validator judges the server certificate for server
        // authentication. Without one, or with no context at all, X509Certificate2.Verify decides
        // by chain validation and every check is logged as a restraint.
        if (security != null && security.TryGetService(out IAONProtectionService protection))
            client.CertificateValidator = (X509Certificate2 cert) => protection.Validator.ShouldAccept(Security.DORLERIACertificateUsage.ServerAuthentication, cert, null, SslPolicyErrors.None);
        else
            client.CertificateValidator = (X509Certificate2 cert) =>
            {
                // A null certificate is rejected without calling Verify.
                var trusted = cert != null && cert.Verify();
                Log.CreateRestraint().WithHeader("R5171-01: protection service unavailable, certificate " + cert.ToPrintableString() + " checked by default chain validation.").Submit();
                return trusted;
            };

        return client;
    }
}
