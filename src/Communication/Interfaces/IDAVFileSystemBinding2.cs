/*
 * Extends the WebDAV binding with property find and patch and lock discovery, each answered as a
 * DAV XML document, plus asynchronous locking and reading content into a stream.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Communication.Interfaces.DAV;
using Communication.Server.DAV;
using Communication.Server.DAV.Data;

namespace Communication.Interfaces
{
    public interface IDAVFileSystemBinding2 : IDAVFileSystemBinding, IFileSystemBinding, IServiceProvider
    {
        DAVXmlDocument PropFind(IDAVObject info, DAVPropFindParameters argument);
        DAVXmlDocument PropPatch(IDAVObject info, DAVPropPatchParameters argument);
        /// <summary>
        /// The affected token is optional and defaults to null.
        /// </summary>
        DAVXmlDocument LockDiscovery(IDAVObject info, String tokenaffected = null);
        /// <summary>
        /// Task-returning counterpart of Lock with the same parameters and defaults.
        /// </summary>
        Task<DAVLockToken> LockAsync(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout = null);
        Task<int> ReadContent(IDAVObject info, Stream destination);
    }
}
