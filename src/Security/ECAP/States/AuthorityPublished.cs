/*
 * Ready state with no marker interfaces beyond its Ready base.
 */
namespace Security.ECAP.States
{
    class AuthorityPublished : Ready
    {
    }
}
