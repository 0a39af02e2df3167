using System;
using System.Runtime.InteropServices;

namespace Common
{
    /// <summary>
    /// Tells which operating system the program runs on.
    /// </summary>
    public static class OperatingSystemDetector
    {
        public static bool IsWindows => OperatingSystem.IsWindows();

        /// <summary>
        /// Linux, macOS and the other Unix-like systems.
        /// </summary>
        public static bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;

        /// <summary>
        /// Name of the sub-directory for files built for this platform, e.g. "linux-x64" or "win-x86".
        /// </summary>
        public static string SpecificPath => RuntimeInformation.RuntimeIdentifier;
    }
}
