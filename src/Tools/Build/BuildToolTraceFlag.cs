/*
 * Declares an empty base class and four empty subclasses that hold no state. They serve only as
 * type keys: CCompiler, for instance, passes CompilerOutputTraceFlag to ClassTrace.IsTraceEnabled.
 */
namespace Tools.Build
{
    public class BuildToolTraceFlag
    {
        public BuildToolTraceFlag()
        {
        }
    }

    public class ProjectLoaderTraceFlag : BuildToolTraceFlag
    {
        public ProjectLoaderTraceFlag() : base()
        {
        }
    }

    public class CompilerOutputTraceFlag : BuildToolTraceFlag
    {
        public CompilerOutputTraceFlag() : base()
        {
        }
    }

    public class LibraryDetectorTraceFlag : BuildToolTraceFlag
    {
        public LibraryDetectorTraceFlag() : base()
        {
        }
    }

    public class LibraryBuilderTraceFlag : BuildToolTraceFlag
    {
        public LibraryBuilderTraceFlag() : base()
        {
        }
    }
}
