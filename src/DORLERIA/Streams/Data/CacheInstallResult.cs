/*
 * Reports the stream key, container location and install flag that an install request on a cache
 * entry returns.
 */
namespace DORLERIA.Streams.Data
{
    public class CacheInstallResult
    {
        public byte[] StreamKey;
        public bool WasInstalled;
        public string ContainerURI;
        public CacheInstallResult() { }
    }
}
