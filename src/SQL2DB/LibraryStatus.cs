using System;
using System.Linq;
using Common;

namespace SQL2DB
{
    /// <summary>
    /// This object contains the status of the libdb.dll. It documents its version, where it comes from and
    /// an indicator if it was built at run-time.
    /// </summary>
    public class LibraryStatus
    {
        /// <summary>
        /// The version of library file in use.
        /// </summary>
        public Version Version;
        /// <summary>
        /// The installation directory of libdb.dll.
        /// </summary>
        public string InstallationDirectory;
        /// <summary>
        /// The name of the file in use.
        /// </summary>
        public string FileName;
        /// <summary>
        /// Flag to determine if the file was built or was provided by the user configuration.
        /// </summary>
        public bool WasBuilt;
        /// <summary>
        /// The platform for the status.
        /// </summary>
        public string Platform;
        /// <summary>
        /// The bitness of the library topic.
        /// </summary>
        public int Bitness;
    }
}
