/*
 * Holds the outcome of a workspace checksum: file, directory and byte counts, the digest and its
 * format, and whether content was checked.
 */
namespace DORLERIA.Shell.Data
{
    public class ChecksumResult
    {
        public string WorkspaceURI;
        public int NumberOfFiles;
        public int NumberOfDirectories;
        public long NumberOfBytes;
        public byte[] Digest;
        public string Format;
        public bool WasContentChecked;
    }
}
