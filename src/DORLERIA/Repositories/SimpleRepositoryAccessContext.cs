/*
 * Carries a security context as the only content of a repository access context.
 */
using Security.Context;

namespace DORLERIA.Repositories;

public class SimpleRepositoryAccessContext : IRepositoryAccessContext
{
    public ISecurityContext Security  { get; }

    public SimpleRepositoryAccessContext(ISecurityContext security)
    {
        this.Security = security;
    }
}
