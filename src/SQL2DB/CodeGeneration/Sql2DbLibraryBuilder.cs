using Tools.Build;
using SQL2DB.Interop;

namespace SQL2DB.CodeGeneration
{
    /// <summary>
    /// Support for using MsBuild to automate the building of the
    /// C cursor library for schemas.
    /// </summary>
    public class Sql2DbLibraryBuilder : LibraryBuilder
    {
        public override string LibraryProjectFileName
        {
            // The project file that builds the native cursor library.
            get { return "SQL2DB.CursorLibrary.vcxproj"; }
        }

        public override string InstallFileName
        {
            // The file name under which the built library is installed.
            get { return "libdb.dll"; }
        }

        public override string LibrarySourceProjectRelativeURL
        {
            get { return LibrarySettings.LibrarySourceProjectRelativeURL; }
        }

        public override string LibrarySourceDistributionURL
        {
            get { return LibrarySettings.LibrarySourceDistributionURL; }
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
