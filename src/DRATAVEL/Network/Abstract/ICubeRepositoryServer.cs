namespace DRATAVEL.Network.Abstract
{
    /// <summary>
    /// Interface for managing and controlling a network server
    /// </summary>
    public interface ICubeRepositoryServer
    {
        /// <summary>
        /// True if, and only if, the server is currently running
        /// </summary>
        bool IsRunning { get; }
        /// <summary>
        /// The server location (typically the base URI)
        /// </summary>
        string Location { get; }

    }
}
