/*
 * Pending state marked AcceptValidation but not AcceptSecret.
 */
namespace Security.ECAP.States
{
    class AuthorityProcessSubsequentRequest : Pending, AcceptValidation
    {
    }
}
