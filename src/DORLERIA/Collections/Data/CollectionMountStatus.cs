/*
 * Snapshot of one entry's mount state, filled by CollectionEntry.GetMountStatus: State holds the
 * state object's ToString text and CollectionKey holds the bytes from ToSHA256 of the URI.
 */
namespace DORLERIA.Collections.Data
{
    public class CollectionMountStatus
    {
        public int ID;
        public string CollectionURI;
        public byte[] CollectionKey;
        public string FileName;
        public bool HasManifest;
        public bool IsApplication;
        public bool IsLocal;
        public bool IsHidden;
        public bool IsReplicated;
        public bool IsPersistent;
        public bool IsWritable;
        public string State;
        public string UserName;
        public CollectionMountStatus()
        { 
        }
    }
}
