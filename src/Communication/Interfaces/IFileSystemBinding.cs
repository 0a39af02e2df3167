namespace Communication.Interfaces
{
    /// <summary>
    /// Base of the file-system bindings a server publishes (see IDAVFileSystemBinding).
    /// </summary>
    public interface IFileSystemBinding
    {
    }
}
