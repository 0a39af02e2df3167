/*
 * Plain holder of a connection string and a container file name for an entry's caching.
 */
namespace DORLERIA.Collections.Data
{
    public class CollectionCachingStatus
    {
        public string ConnectionString;
        public string ContainerFile;

        public CollectionCachingStatus()
        { 
        }
    }
}
