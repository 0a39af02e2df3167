/*
 * Writes a ChangeSet to a stream and reads one back; the read parameters default to null.
 */
using System.IO;

namespace DORLERIA.Serialization
{
    public interface IChangeSetSerializer
    {
        void Write(DORLERIA.Changes.ChangeSet cset, Stream stream);
        DORLERIA.Changes.ChangeSet Read(Stream stream, ChangeSetReadParameters parameters = null);
    }
}
