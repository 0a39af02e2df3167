/*
 * AcceptSecret state in which CalculateSharedSecret passes R1 before R2; it is also marked
 * AcceptCertificate.
 */
namespace Security.ECAP.States
{
    class ClientStarted : Pending, AcceptSecret, AcceptCertificate
    {
    }
}
