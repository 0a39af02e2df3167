using System;
using Common;

namespace Tools.Build.Events
{
    /// <summary>
    /// This event argument object will be dispatches when a library has been built.
    /// </summary>
    public class LibraryBuiltEventArgs : EventArgs
    {
        /// <summary>
        /// THe file this lib instance is assocated with.
        /// </summary>
        public string InstallFile;
        /// <summary>
        /// The version of the library that's available.
        /// </summary>
        public Version Version;
        /// <summary>
        /// A specific path that the library is in. Null for default location.
        /// </summary>
        public string SpecificPath;
    }
}
