/*
 * Holds fixed settings for loading, checking and building the native database library: its file
 * name, the lowest accepted version, and the locations of its sources and project file.
 */
using System;

namespace SQL2DB.Interop
{
    public static class LibrarySettings
    {
        /// <summary>
        /// Name of the dynamically-loaded library.
        /// </summary>
        public const string LibraryImportName = "libdb.dll";

        /// <summary>
        /// Minimum version of the DB library.
        /// </summary>
        public static readonly Version LibraryVersionRequired = new Version(1, 5, 5135, 39);

        /// <summary>
        /// Returns the same value as LibraryImportName, so the installed file and the imported
        /// library share one name.
        /// </summary>
        public static string InstallFileName
        {
            get
            {
                return LibraryImportName;
            }
        }

        public static string LibrarySourceDistributionURL = "https://libdb-downloads.example/download/libdb";

        public const bool IsInstallationSupported = true;

        public static string LibrarySourceProjectRelativeURL = "Source/SQL2DB/CursorLibrary";

        public const string LibraryProjectFileName = "SQL2DB.CursorLibrary.vcxproj";
    }
}
