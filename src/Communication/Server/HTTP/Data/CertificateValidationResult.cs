/*
 * The server's verdict on a client certificate, rejecting by default, with an optional security
 * context.
 */
namespace Communication.Server.HTTP.Data
{
public class CertificateValidationResult
{
    public bool Accepted = false;
    public object SecurityContext = null;
}
}
