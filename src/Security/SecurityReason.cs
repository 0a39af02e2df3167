/*
 * Abstract base with no members, constructible only by subclasses.
 */
namespace Security
{
    public abstract class SecurityReason
    {
        protected SecurityReason()
        {
        }
    }
}
