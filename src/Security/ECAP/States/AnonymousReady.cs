/*
 * Ready state with no extra markers; its ToString gives its type name.
 */
namespace Security.ECAP.States
{
    class AnonymousReady : Ready
    {
    }
}
