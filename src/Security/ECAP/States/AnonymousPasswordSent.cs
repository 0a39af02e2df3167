/*
 * Plain Pending state with no marker interfaces and no members.
 */
namespace Security.ECAP.States
{
    class AnonymousPasswordSent : Pending
    {
    }
}
