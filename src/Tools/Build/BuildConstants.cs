/*
 * Enums naming the target library platforms and the C compiler products used by the build tools.
 */
namespace Tools.Build
{
    public enum LibraryPlatform
    {
        Unspecified,
        Windows,
        Linux
    }
    public enum CCompilerProduct
    {
        Generic,
        GCC,
        MSVC
    }
}
