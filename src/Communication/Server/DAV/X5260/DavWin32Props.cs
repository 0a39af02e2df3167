using System;

namespace Communication.Server.DAV.X5260
{
    /// <summary>
    /// Structure represents file system properties provided by extended WebDAV PROPFIND/PROPSET keywords.
    /// </summary>
    public class DavWin32Props
    {
        /// <summary>
        /// Win32 File Time stamp value for creation time.
        /// May be adjusted to reflect earlier (true) creation time.
        /// </summary>
        public DateTime? Win32CreationTime;
        /// <summary>
        /// Win32 File Time stamp value for access time.
        /// </summary>
        public DateTime? Win32LastAccessTime;
        /// <summary>
        /// Win32 File Time stamp value for modification time.
        /// </summary>
        public DateTime? Win32LastModifiedTime;
        /// <summary>
        /// Win32 File Attributes. For example, presence of 0x10 means folder.
        /// </summary>
        public uint? Win32FileAttributes;
    }
}
