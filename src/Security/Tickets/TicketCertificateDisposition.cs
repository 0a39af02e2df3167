/*
 * Three-valued ticket certificate disposition: none, issuer or client.
 */
namespace Security.Tickets
{
    public enum TicketCertificateDisposition
    {
        none,
        issuer,
        client
    }
}
