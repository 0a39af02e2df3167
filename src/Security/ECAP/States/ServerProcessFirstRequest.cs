/*
 * Pending state held while the server answers its first Request with a Status.
 */
namespace Security.ECAP.States
{
    class ServerProcessFirstRequest : Pending
    {
    }
}
