/*
 * Pending AcceptSecret state in which CalculateSharedSecret passes R2 before R1.
 */
namespace Security.ECAP.States
{
    class AuthorityProcessFirstRequest : Pending, AcceptSecret, AcceptValidation
    {
    }
}
