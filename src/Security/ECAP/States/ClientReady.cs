/*
 * Ready state with no additional marker interfaces.
 */
namespace Security.ECAP.States
{
    class ClientReady : Ready
    {
    }
}
