/*
 * Pending state, marked AcceptCertificate, held while the server validates a Response.
 */
namespace Security.ECAP.States
{
    class ServerProcessResponse : Pending, AcceptCertificate
    {
    }
}
