using BRIVOTEC.Security.Implementation;

namespace BRIVOTEC.Security;

    /// <summary>
    /// Static factory class for security operations.  This in turn instantiates an implementation for serving up secure permisssions tokens
    /// from Certificates of Authority.
    /// </summary>
    public static class CubeNetSecurityFactory
    {
    /// <summary>
    /// Creates a SecurityProvider interface using assumptions of a Certificate of Authority to resolve certificate dependencies.
    /// </summary>
    /// <returns>The ISecurityProvider.</returns>
    public static ISecurityProvider CreateProvider()
        {
        // Each call returns a new provider instance; no instance is cached or shared.
        return new X4036SecurityProvider();
        }
    }
