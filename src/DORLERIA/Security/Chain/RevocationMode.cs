/*
 * Selects whether certificate revocation is skipped or checked online; NoCheck is 0 and therefore
 * the default.
 */
namespace DORLERIA.Security.Chain
{
    public enum RevocationMode
    {
        NoCheck = 0,
        Online = 1,
    }
}
