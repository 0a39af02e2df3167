/*
 * Interactive state carrying the CanSetPassword marker, with no members of its own.
 */
namespace Security.ECAP.States
{
    class AnonymousPassword : Interactive, CanSetPassword
    {
    }
}
