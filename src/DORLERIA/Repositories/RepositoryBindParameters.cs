using Security.Context;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// Parameters for binding a repository at a location.
    /// </summary>
    public class RepositoryBindParameters
    {
        /// <summary>
        /// The DORLERIA:// path to repository we want to bind to (mount).
        /// </summary>
        public string Location;

        /// <summary>
        /// Security context used for the bind.
        /// </summary>
        public ISecurityContext Security;
    }
}
