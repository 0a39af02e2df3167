/*
 * Binds WebDAV operations to a storage backend: resources are located by path segments, then
 * created, deleted, copied or moved, locked and unlocked, read as content or streams, and given
 * metadata. Nearly every call takes an IDAVObject, while OnChangeNotify receives sequences of
 * changed path segments.
 */
using System;
using System.Collections.Generic;
using Communication.Interfaces.DAV;

namespace Communication.Interfaces
{
    public interface IDAVFileSystemBinding : IFileSystemBinding, IServiceProvider
    {
        Action<IEnumerable<String>> OnChangeNotify { get; set; }

        /// <summary>
        /// The path comes as segments; translate defaults to false when omitted.
        /// </summary>
        IDAVObject GetSingle(IEnumerable<String> path, Boolean translate = false);
        void GetContent(IDAVObject o, Object to, DAVContentFormat format);
        IDAVObject CreateFile(IDAVObject info);
        IDAVObject CreateCollection(IDAVObject info);
        void Delete(IDAVObject info);
        /// <summary>
        /// The move flag chooses between moving and copying to the destination segments.
        /// </summary>
        void CopyMove(IDAVObject source, String[] destination, Boolean move);
        /// <summary>
        /// The timeout is optional and defaults to null when not given.
        /// </summary>
        DAVLockToken Lock(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout = null);
        void Unlock(IDAVObject info, String key);
        Object QueryLock(IDAVObject info, IDAVCondition c);
        IStreamBinding GetStreamBinding(IDAVObject info, Object lockhandle);
        Object ReadMetadata(IDAVObject info, String newname);
        void WriteMetadata(IEnumerable<String> destination, IEnumerable<Object> metadata);
    }
}
