/*
 * Pending state marked AcceptValidation, with no members of its own.
 */
namespace Security.ECAP.States
{
    class AnonymousFirstRequest : Pending, AcceptValidation
    {
    }
}
