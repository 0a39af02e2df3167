/*
 * Read-only description of a WebDAV resource: kind and existence flags, creation and change times,
 * author, name, ETag, path segments and content type.
 */
using System;

namespace Communication.Interfaces
{
    public interface IDAVObject
    {
        Boolean IsCollection { get; }
        Boolean IsRoot { get; }
        Boolean IsFile { get; }
        Boolean IsExisting { get; }
        Boolean IsReadOnly { get; }
        DateTime CreationTime { get; }
        DateTime ChangeTime { get; }
        String Author { get; }
        String Name { get; }
        String ETag { get; }
        String[] Path { get; }
        String ContentType { get; }
        /// <summary>
        /// Nullable, so a resource can report no size at all.
        /// </summary>
        Int64? FileSize { get; }
    }
}
