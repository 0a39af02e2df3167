/*
 * Holds query values for the mount table, including Fetch and Offset counts; no logic runs here.
 */
using Security;

namespace DORLERIA.Collections.Data
{
    public class MountTableQuery
    {
        public bool AutoMountOnly;
        public string MountPath;
        public string CollectionURI;
        public int Fetch;
        public int Offset;
        public MountTableQuery()
        { 
        }
    }
}
