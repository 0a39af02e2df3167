/*
 * LibraryBuilder and LibraryDetector together find a native library for the running process and,
 * when it is missing, fetch its MSBuild project sources and compile it. Detect follows a fixed
 * sequence. It checks the file in the installation directory, then copies a candidate from an
 * operating-system specific subdirectory, then asks the configured builder to download and
 * compile. After each successful copy or build it checks the installation directory again. A file
 * is accepted only if LibraryVersionReader finds embedded version data whose version, platform and
 * bitness fit the current process, and the optional invocation checker passes; the accepted path
 * is cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Common;

namespace Tools.Build
{
    /// <summary>
    /// Build library from source.
    /// </summary>
    public abstract class LibraryBuilder
    {
        /// <summary>
        /// Project file name.
        /// </summary>
        public abstract string LibraryProjectFileName { get; }

        /// <summary>
        /// Installation directory file name.
        /// </summary>
        public abstract string InstallFileName { get; }

        /// <summary>
        /// Relative URL for project's source from current directory.
        /// </summary>
        public abstract string LibrarySourceProjectRelativeURL { get; }

        /// <summary>
        /// Project's source distribution URL.
        /// </summary>
        public abstract string LibrarySourceDistributionURL { get; }

        /// <summary>
        /// Gets or sets working directory to be used.
        /// </summary>
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Rebuild even if the library isn't otherwise matching.
        /// </summary>
        public bool ForceBuild { get; set; }

        /// <summary>
        /// Creaet a debugging build.
        /// </summary>
        public bool DebugBuild { get; set; }

        /// <summary>
        /// Gets or sets the project's distribution URL.
        /// </summary>
        public string DistributionURL { get; set; }

        /// <summary>
        /// Gets or sets the compiler product to use.
        /// </summary>
        public CCompilerProduct UseProduct { get; set; }

        /// <summary>
        /// Returns <c>true</c> if should produce additional verbose debug trace.
        /// </summary>
        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(LibraryBuilderTraceFlag));

        /// <summary>
        /// This overload logs only when verbose tracing is on; the two-argument form lets milestone
        /// messages be logged whatever the trace flag says.
        /// </summary>
        private void Trace(string message) => Trace(Verbose, message);

        /// <summary>
        /// Writes a debug entry only when condition is true; the header pads the builder's
        /// ToString() to 30 characters so messages line up.
        /// </summary>
        private void Trace(bool condition, string message)
        {
            if (condition)
            {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .Submit();
            }
        }

        /// <summary>
        /// Acquire library by building it and copying it to the installation directory.
        /// </summary>
        /// <param name="installdir">Installation directory where library is located.</param>
        /// <param name="donotcompile">If <c>true</c> do not compile just download the project.</param>
        /// <returns></returns>
        public CCompiler AcquireLibrary(string installdir, bool donotcompile = false)
        {
            var installfile = InstallFileName;
            // Resolves, and may create, the working directory; after this call WorkingDirectory
            // holds that path.
            var workingdir = GetWorkingDirectory();
            string projecturl = null;
            // A local source tree under the current directory takes precedence, but it is used
            // only if that directory actually exists.
            if (!String.IsNullOrEmpty(LibrarySourceProjectRelativeURL))
            {
                projecturl = System.IO.Path.Combine(
                    System.IO.Directory.GetCurrentDirectory(),
                    LibrarySourceProjectRelativeURL);
            }

            // Directory.Exists returns false for null, so an unset relative URL also falls through
            // here; an explicitly set DistributionURL is preferred over the subclass default.
            if (!System.IO.Directory.Exists(projecturl))
                projecturl = DistributionURL ?? LibrarySourceDistributionURL;

            // Both distribution URLs may be null, and then there is no source to fetch.
            if (projecturl is null)
            {
                throw new NotSupportedException(
                    "E3340-04: library builder " +
                    StringExtensions.Quote(installfile) + " project source unavailable.");
            }

            if (!projecturl.EndsWith("/"))
                projecturl += "/";

            // Final installed path; for example, installdir "/opt/app" and InstallFileName
            // "foo.dll" give "/opt/app/foo.dll".
            var fulldestination = System.IO.Path.Combine(installdir, installfile);
            try
            {
                Trace("using temporary directory " + StringExtensions.Quote(workingdir) +
                    " ...");
                // A plain file at the working-directory path would make CreateDirectory fail, so
                // it is removed first; CreateDirectory does nothing when the directory already
                // exists.
                if (System.IO.File.Exists(workingdir))
                    System.IO.File.Delete(workingdir);

                System.IO.Directory.CreateDirectory(workingdir);
                // The compiler is set up to match the builder: shared-object output named
                // InstallFileName, written into the working directory, with output shown only in
                // verbose mode.
                var compiler = ChooseCompiler();
                compiler.Verbose = Verbose;
                compiler.ShowOutput = Verbose;
                compiler.SharedObject = true;
                compiler.DebugBuild = DebugBuild;
                compiler.WorkingDirectory = workingdir;
                compiler.OutputFile = InstallFileName;
                // Fails before any download when the compiler executable chosen for this platform
                // is not present.
                if (!System.IO.File.Exists(compiler.CompilerFileName))
                    throw new ApplicationException("E4471-07: compiler unavailable.");

                string projectfiletarget;
                MsBuildProjectLoader projectloader;
                try
                {
                    // The project file URL is the source URL plus LibraryProjectFileName; the
                    // loader fetches it and the files it references into the working directory.
                    var url = new Uri(new Uri(projecturl), LibraryProjectFileName);
                    Trace(true, "M4471-06: downloading files from " +
                        StringExtensions.Quote(url.ToString()) + " ...");
                    projectloader = new MsBuildProjectLoader();
                    projectloader.Source = url;
                    projectloader.Destination = workingdir;
                    projectloader.Download();
                }
                catch (Exception e)
                {
                    // Any download failure, including a malformed URI, is rewrapped with the
                    // source URL, and the original is kept as the inner exception.
                    throw new ApplicationException("E2069-05: failed to download library sources from " +
                        StringExtensions.Quote(projecturl) + ".", e);
                }

                Trace("building library ...");
                // The downloaded project file sits directly under the destination because its
                // folder is the loader's root.
                projectfiletarget = System.IO.Path.Combine(projectloader.Destination, LibraryProjectFileName);
                Trace(true, "M4634-08: selected compiler [" + compiler.GetType().Name + "] ...");
                compiler.WithProjectFile(projectfiletarget);
                // The subclass hook runs after the project file is attached and before Compile, so
                // defines or files it adds take part in the build.
                ConfigureCompiler(compiler);
                // With donotcompile the sources are downloaded and the compiler configured, but
                // nothing is built or installed; the caller still receives the compiler.
                if (!donotcompile)
                {
                    compiler.Compile();
                    Trace("install library to " + StringExtensions.Quote(fulldestination) + " ...");
                    // Copies the built output from the working directory and overwrites any
                    // existing installed file.
                    System.IO.File.Copy(
                        System.IO.Path.Combine(workingdir, installfile), fulldestination, true);
                    Trace(true, "M2645-24: library " + StringExtensions.Quote(InstallFileName) +
                        " installed to " + StringExtensions.Quote(fulldestination) + ".");
                }

                // Returned to the caller; LibraryDetector keeps it as a marker that a build
                // happened before its next acceptance check.
                return compiler;
            }
            finally
            {
                if (WorkingDirectory is null)
                {
                    Trace("deleting temporary files ...");
                    System.IO.Directory.Delete(workingdir, true);
                }
            }
        }

        /// <summary>
        /// Provides a means to configure compiler before the default compile invocation.
        /// I.e. set further library defines or file inclusions.
        /// </summary>
        /// <param name="compiler"></param>
        protected virtual void ConfigureCompiler(CCompiler compiler)
        {
        }

        /// <summary>
        /// Creates a unique empty directory: it takes a fresh temp file name, deletes that file and
        /// creates a directory with the same name. It then stores the path in WorkingDirectory, so
        /// later calls return the same path.
        /// </summary>
        private string GetWorkingDirectory()
        {
            if (WorkingDirectory == null)
            {
                string tmpfile;
                tmpfile = Path.GetTempFileName();
                File.Delete(tmpfile);
                Directory.CreateDirectory(tmpfile);
                WorkingDirectory = tmpfile;
            }

            return WorkingDirectory;
        }

        /// <summary>
        /// Generic is resolved by platform, GCC when the OS reports Unix and MSVC otherwise; any
        /// other product value is created directly.
        /// </summary>
        private CCompiler ChooseCompiler()
        {
            CCompiler compiler;
            if (UseProduct == CCompilerProduct.Generic)
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    compiler = CCompiler.Create(CCompilerProduct.GCC);
                else
                    compiler = CCompiler.Create(CCompilerProduct.MSVC);
            }
            else
            {
                compiler = CCompiler.Create(UseProduct);
            }

            return compiler;
        }
    } /* LibraryBuilder */

    /// <summary>
    /// Detect library availability.
    /// </summary>
    public class LibraryDetector
    {
        #region + Types +
        /// <summary>
        /// States run in declaration order. Initial serves only as a reset value, because the loop
        /// increments it straight back to InstallationDirectory, and reaching Final ends the loop.
        /// </summary>
        private enum DetectionState
        {
            Initial = 0,
            InstallationDirectory, SpecificDirectory, TryBuild, Final
        }

        /// <summary>
        /// Result code of IsCompatibleVersion; Compatible is the only value that accepts the
        /// library.
        /// </summary>
        private enum ReasonIncompatile
        {
            Compatible = 0,
            PlatformMismatch,
            VersionMismatch,
            BitnessMismatch
        }

        /// <summary>
        /// Library was built.
        /// </summary>
        public static event Events.LibraryBuiltEventHandler BuildSuceeded;
        #endregion

        /// <summary>
        /// Directory set through InstallationDirectory; it is kept as given and resolved to a full
        /// path on each read.
        /// </summary>
        private string _givendirectory;
        /// <summary>
        /// Path of the accepted library; once set, Detect returns true without checking again.
        /// </summary>
        private string _detectedlibrary;

        /// <summary>
        /// Return required bitness.
        /// </summary>
        protected int BitnessExpected =>
            (Environment.Is64BitProcess) ? 64 : 32;

        /// <summary>
        /// Gets or sets builder for this library.
        /// A library may be available even if cannot be building.
        /// </summary>
        public LibraryBuilder Builder { get; set; }

        /// <summary>
        /// Gets or sets the installation directory.
        /// If not given use <see cref="System.AppContext.BaseDirectory"/> as default.
        /// </summary>
        public string InstallationDirectory
        {
            // Every read resolves and validates the directory again, so the getter throws when the
            // directory does not exist.
            get => GetInstallationDirectory();
            set => _givendirectory = value;
        }

        /// <summary>
        /// Gets the accepted version or <c>null</c> if none.
        /// </summary>
        public Version AcceptedVersion { get; private set; }

        /// <summary>
        /// Gets the platform and bitness the accepted library carries.
        /// </summary>
        public LibraryPlatform AcceptedPlatform { get; private set; }
        /// <summary>
        /// Bitness reported by the accepted library; after a successful detection it always equals
        /// BitnessExpected.
        /// </summary>
        public int AcceptedBitness { get; private set; }

        /// <summary>
        /// Gets or sets the library installation file name (dll) to check for existence.
        /// </summary>
        public string InstallFileName { get; set; }

        /// <summary>
        /// Returns <c>true</c> to try to build the library if not found in the path.
        /// </summary>
        public bool IsBuildingSupported { get; set; } = true;

        /// <summary>
        /// Library version required. If <c>null</c> accepts any version can be read.
        /// </summary>
        public Version LibraryVersionRequired { get; set; }

        /// <summary>
        /// Gets found installed library file full path or <c>null</c> if not found.
        /// </summary>
        public string LibraryFullPath => _detectedlibrary;

        /// <summary>
        /// Gets or sets function to check invocation is ok.
        /// Function throwing an exception indicates an error.
        /// </summary>
        public Func<bool> InvocationChecker { get; set; }

        /// <summary>
        /// Returns <c>true</c> if should produce additional verbose debug trace.
        /// </summary>
        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(LibraryDetectorTraceFlag));

        /// <summary>
        /// Debug entries are tagged with the library file name, so traces of several detectors can
        /// be told apart.
        /// </summary>
        private void Trace(string message)
        {
            if (!Verbose)
                return;

            Log.CreateDebug()
                .WithHeader("[{0,-30}] {1}", "LibraryDetector:" + InstallFileName, message)
                .Submit();
        }

        /// <summary>
        /// Warnings are always logged, unlike Trace and Status, which need the trace flag; the data
        /// arguments are attached to the entry.
        /// </summary>
        private void Warning(string message, params object[] data)
        {
            Log.CreateWarning()
                .WithHeader(message)
                .WithData(data)
                .Submit();
        }

        private void Status(string message)
        {
            if (!Verbose)
                return;

            Log.CreateStatus()
                .WithHeader(message)
                .Submit();
        }

        /// <summary>
        /// Detect library presence.
        /// </summary>
        /// <returns></returns>
        public bool Detect()
        {
            bool found = false;
            CCompiler lastBuildCompiler = null;
            // Success is cached, because only a successful Detect stores the path; failures are
            // not cached, so a later call searches again.
            if (_detectedlibrary != null)
                return true;

            var installdir = GetInstallationDirectory();
            // The candidate path gets a .dll extension. Every acceptance check tests this one
            // file, because the other states only copy or build into it.
            var installfile = Path.Combine(installdir, InstallFileName);
            installfile = GetPlatformSpecificLibraryFileName(installfile);
            var triedfiles = new List<string>();
            bool triedspecific = false, triedbuild = false;
            // Worked sequence: when nothing usable is in installdir, the loop moves to
            // SpecificDirectory. A usable copy there is copied and the state reset, so the
            // increment lands on InstallationDirectory and the copied file is checked. Otherwise
            // TryBuild builds and resets the same way. The tried flags stop each later state from
            // acting twice, so the loop reaches Final after at most two resets.
            for (var state = DetectionState.InstallationDirectory;
                 !found && state < DetectionState.Final;
                 state++)
            {
                Trace("checking installation " + StringExtensions.Quote(installfile) +
                    " state " + state + " ...");
                switch (state)
                {
                    case DetectionState.InstallationDirectory:
                        triedfiles.Add(installfile);
                        // The assignment inside the condition sets found, which also ends the loop
                        // after this pass.
                        if (found = IsLibraryAvailable(installfile, out var ivr))
                        {
                            Trace($"library {StringExtensions.Quote(InstallFileName)} " +
                                $"version {ivr.Version} is ok.");
                            AcceptedVersion = ivr.Version;
                            AcceptedPlatform = ivr.Platform;
                            AcceptedBitness = ivr.Bitness;
                            // lastBuildCompiler is set only by a successful build, so the event
                            // fires only when the file accepted here came from a build during this
                            // call.
                            if (null != lastBuildCompiler)
                                TriggerBuildSucceeded(lastBuildCompiler, installfile);
                        }

                        break;

                    // Looks in installdir/SpecificPath/InstallFileName, again with the .dll
                    // extension.
                    case DetectionState.SpecificDirectory:
                        if (!triedspecific)
                        {
                            triedspecific = true;
                            var specificfile = Path.Combine(installdir,
                                OperatingSystemDetector.SpecificPath,
                                InstallFileName);
                            specificfile = GetPlatformSpecificLibraryFileName(specificfile);
                            Trace("searching " + StringExtensions.Quote(specificfile) + " ...");
                            triedfiles.Add(specificfile);
                            if (File.Exists(specificfile))
                            {
                                // Only a candidate whose version, platform and bitness fit is
                                // copied over the main file, overwriting it.
                                if (CheckLibraryVersion(specificfile, out var vr))
                                {
                                    File.Copy(specificfile, installfile, true);
                                    Status($"M2301-21: using library {InstallFileName} " +
                                        $"version {vr.Version} " +
                                        $"from {StringExtensions.Quote(specificfile)}.");
                                    // Resetting makes the next increment re-enter
                                    // InstallationDirectory, which runs the full availability
                                    // check on the copied file, including the invocation checker.
                                    state = DetectionState.Initial;
                                }
                                else
                                {
                                    Warning("W2619-09: library " +
                                        StringExtensions.Quote(specificfile) +
                                        " was present but not accepted.");
                                }
                            }
                            else
                            {
                                Warning($"M2301-22: library {StringExtensions.Quote(InstallFileName)} " +
                                    $"was not found in {StringExtensions.Quote(specificfile)}.");
                            }
                        }

                        break;

                    case DetectionState.TryBuild:
                        if (!triedbuild)
                        {
                            triedbuild = true;
                            // When building is disabled or no builder is assigned, control falls
                            // through to the "builder not specified" warning.
                            if (IsBuildingSupported)
                            {
                                var builder = Builder;
                                if (builder != null)
                                {
                                    try
                                    {
                                        // AcquireLibrary compiles and copies into installdir. On
                                        // success the state reset checks the new file; on failure
                                        // the warning is logged and detection moves on to Final.
                                        lastBuildCompiler =
                                            builder.AcquireLibrary(installdir);
                                        state = DetectionState.Initial;
                                    }
                                    catch (Exception e)
                                    {
                                        Warning("W3342-15: library " + StringExtensions.Quote(InstallFileName) +
                                            " build failed [" + e.GetType().Name + "]: " + e.Message, e);
                                    }
                                    // Leaves the switch, so the "builder not specified" warning is
                                    // skipped whenever a builder was tried.
                                    break;
                                }
                            }

                            Warning("W3342-16: library " + StringExtensions.Quote(InstallFileName) +
                                    " builder not specified.");
                        }

                        break;
                }
            }

            // The warning lists every path that was checked, one quoted path per line.
            if (!found)
            {
                Log.CreateWarning()
                    .WithHeader("W2066-23: library " + StringExtensions.Quote(InstallFileName) +
                        " was not found in " + StringExtensions.Quote(installdir) +
                        ", tested files:")
                    .WithData(triedfiles.Select(e => StringExtensions.Quote(e)).ToSeparatorList("\n"))
                    .Submit();
            }
            else
            {
                // The stored path is always the installation-directory file, even when it was
                // copied from the specific directory or built.
                _detectedlibrary = installfile;
            }

            return found;
        }

        /// <summary>
        /// Falls back to AppContext.BaseDirectory when no directory was set, and a given relative
        /// path is resolved against the current directory. Throws when the result is empty or
        /// missing.
        /// </summary>
        private string GetInstallationDirectory()
        {
            string installdir;
            if (_givendirectory is null)
            {
                installdir = System.AppContext.BaseDirectory;
            }
            else
            {
                installdir = System.IO.Path.GetFullPath(_givendirectory);
            }

            if (string.IsNullOrEmpty(installdir) ||
                !Directory.Exists(installdir))
            {
                throw new ApplicationException("E4997-11: installation directory unavailable.");
            }

            return installdir;
        }

        /// <summary>
        /// vr is null only when the file does not exist; otherwise it holds what was read, even if
        /// the file is rejected. Acceptance needs both compatible version data and a passing
        /// invocation checker.
        /// </summary>
        private bool IsLibraryAvailable(string installfile, out LibraryVersionReader vr)
        {
            bool found = false;

            if (File.Exists(installfile))
            {
                found = CheckLibraryVersion(installfile, out vr);
                if (found)
                {
                    if ((found= TryInvocationChecker()) && Verbose)
                    {
                        Status("M2781-19: using library " + StringExtensions.Quote(InstallFileName) +
                            " version " + vr.Version +
                            " (" + (Environment.Is64BitProcess ? "64bit" : "32bit") +
                            ")");
                    }
                }
            }
            else
                vr = null;

            return found;
        }

        /// <summary>
        /// A missing checker counts as success; an exception from the checker counts as failure and
        /// is logged with the exception attached.
        /// </summary>
        private bool TryInvocationChecker()
        {
            try
            {
                return InvocationChecker?.Invoke() ?? true;
            }
            catch (Exception e)
            {
                Warning("W5157-05: library invocation check exception:", e);
                return false;
            }
        }

        /// <summary>
        /// Rejects files that have no embedded version data and files whose data
        /// IsCompatibleVersion refuses.
        /// </summary>
        private bool CheckLibraryVersion(string filepath, out LibraryVersionReader vr)
        {
            vr = new LibraryVersionReader();
            vr.Read(filepath);
            if (vr.IsVersionPresent)
            {
                if (!IsCompatibleVersion(vr, out var reason))
                {
                    Trace("version " + vr.Version + " platform " + vr.Platform +
                        " incompatible, " + LibraryVersionRequired + " required.");
                    return false;
                }
            }
            else
            {
                Trace("M3335-13: library " + StringExtensions.Quote(filepath) +
                    " was missing version information.");
                return false;
            }

            return true;
        }

        private bool IsCompatibleVersion(LibraryVersionReader vr, out ReasonIncompatile reason)
        {
            bool match = false;

            Trace("required version " + LibraryVersionRequired + ".");
            if (vr.Version < LibraryVersionRequired)
            {
                Warning("W2279-13: library " + StringExtensions.Quote(InstallFileName) +
                    " version " + vr.Version + " too old, required " + LibraryVersionRequired +
                    ".");
                reason = ReasonIncompatile.VersionMismatch;
            }
            else if (!IsCompatiblePlatform(vr.Platform))
            {
                reason = ReasonIncompatile.PlatformMismatch;
            }
            else if (!CheckBitness(vr.Bitness))
            {
                reason = ReasonIncompatile.BitnessMismatch;
            }
            else
            {
                reason = ReasonIncompatile.Compatible;
                match = true;
            }

            return match;
        }

        /// <summary>
        /// BitnessExpected is 64 in a 64-bit process and 32 otherwise, so a 32-bit library is
        /// rejected in a 64-bit process and the reverse.
        /// </summary>
        private bool CheckBitness(int bitness)
        {
            bool match = false;
            if (bitness != BitnessExpected)
            {
                Warning("W2784-08: DB library incompatible bitness, found " +
                    bitness + ", expected " + BitnessExpected + ".");
            }
            else
                match = true;

            return match;
        }

        /// <summary>
        /// Unspecified and unknown platform values are accepted with a warning; a Windows library
        /// needs a Windows host, and a Linux library needs a host detected as Unix.
        /// </summary>
        private bool IsCompatiblePlatform(LibraryPlatform platform)
        {
            bool match;

            switch (platform)
            {
                case LibraryPlatform.Unspecified:
                    Warning("W2279-14: library " + StringExtensions.Quote(InstallFileName) +
                        " did not specify platform, accept anyway.");
                    match = true;
                    break;

                case LibraryPlatform.Windows:
                    if (!(match = OperatingSystemDetector.IsWindows))
                    {
                        Warning("W2279-15: library " + StringExtensions.Quote(InstallFileName) +
                            " platform 'windows' incompatible, " +
                            "expected 'linux'.");
                    }

                    break;

                case LibraryPlatform.Linux:
                    if (!(match = OperatingSystemDetector.IsUnix))
                    {
                        Warning("W2279-16: library " + StringExtensions.Quote(InstallFileName) +
                            " platform " + platform + " incompatible.");
                    }
                    break;

                default:
                    Warning("W2279-17: library " + StringExtensions.Quote(InstallFileName) +
                        " platform " + platform + " was not supported, assume ok.");
                    match = true;
                    break;
            }

            return match;
        }

        /// <summary>
        /// Raised only when there are subscribers; the static event carries the installed path, the
        /// specific subdirectory name and the accepted version, with this detector as sender.
        /// </summary>
        private void TriggerBuildSucceeded(CCompiler compiler, string installfile)
        {
            if (BuildSuceeded != null)
            {
                var e = new Tools.Build.Events.LibraryBuiltEventArgs();
                e.InstallFile = installfile;
                e.SpecificPath = OperatingSystemDetector.SpecificPath;
                e.Version = AcceptedVersion;
                BuildSuceeded(this, e);
            }
        }

        /// <summary>
        /// Replaces the path's extension with .dll in either branch; for example
        /// "/opt/app/libfoo.so" becomes "/opt/app/libfoo.dll", and a name without an extension
        /// gains ".dll".
        /// </summary>
        private static string GetPlatformSpecificLibraryFileName(string installfile)
        {
            string platformfile;
            if (OperatingSystemDetector.IsWindows)
                platformfile = Path.ChangeExtension(installfile, ".dll");
            else
                platformfile = Path.ChangeExtension(installfile, ".dll");

            return platformfile;
        }
    }
}
