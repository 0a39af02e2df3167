/*
 * Interactive state that also carries the CanSetActivationCode marker interface.
 */
namespace Security.ECAP.States
{
    class AnonymousActivation : Interactive, CanSetActivationCode
    {
    }
}
