/*
 * Plain Pending state, distinguished from other states only by its type.
 */
namespace Security.ECAP.States
{
    class AnonymousPublishWait : Pending
    {
    }
}
