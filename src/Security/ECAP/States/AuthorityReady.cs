/*
 * Ready state marked AuthorityCanPublish, AllowCertificate and AcceptValidation.
 */
namespace Security.ECAP.States
{
    class AuthorityReady : Ready, AuthorityCanPublish, AllowCertificate, AcceptValidation 
    {
    }
}
