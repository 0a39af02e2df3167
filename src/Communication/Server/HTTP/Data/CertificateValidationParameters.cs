/*
 * Bundles a client certificate, its chain and the client address for validation.
 */
using System.Security.Cryptography.X509Certificates;

namespace Communication.Server.HTTP.Data
{
public class CertificateValidationParameters
{
    public X509Certificate Certificate ;
    public X509Chain Chain ;
    public string ClientIP ;
}
}
