/*
 * Plain Pending state that carries no extra marker interfaces.
 */
namespace Security.ECAP.States
{
    class AuthorityWaitRequest : Pending
    {
    }
}
