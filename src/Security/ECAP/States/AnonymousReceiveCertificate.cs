/*
 * Plain Pending state, whose type name appears in state traces.
 */
namespace Security.ECAP.States
{
    class AnonymousReceiveCertificate : Pending
    {
    }
}
