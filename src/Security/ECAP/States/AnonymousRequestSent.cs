/*
 * Pending state marked with both AcceptValidation and AllowCertificate.
 */
namespace Security.ECAP.States
{
    class AnonymousRequestSent : Pending, AcceptValidation, AllowCertificate
    {
    }
}
