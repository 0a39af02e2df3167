/*
 * Holds, in a private static array, six types from this namespace, among them the C compilers,
 * LibraryBuilder and LibraryDetector.
 */
using System;

namespace Tools.Build
{
    class TOOLS_BUILD_ComponentTypeSet
    {
        private readonly static Type[] _type =
        {
            typeof(CCompiler),
            typeof(GnuCCompiler),
            typeof(VisualCCompiler),
            typeof(LibraryBuilder),
            typeof(LibraryDetector),
            typeof(AndroidMkFromMsBuild),
        };
    }
}
