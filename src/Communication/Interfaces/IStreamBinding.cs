/*
 * Writes bound content into a supplied stream.
 */
using System.IO;

namespace Communication.Interfaces
{
    public interface IStreamBinding
    {
        void Write(Stream stream);
    }
}
