using System.Threading.Tasks;

namespace DRATAVEL.Network
{
    /// <summary>
    /// Interface for synchronization manifest callback
    /// </summary>
    public interface IManifestProvider
    {
        /// <summary>
        /// Returns the network endpoints of the named repository.
        /// </summary>
        Task<string[]> ResolveEndpoints(string repositoryname);
    }
}
