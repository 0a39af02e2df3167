using System;
using Tools.Build;
using Common;
using Tools.Build.Events;
using SQL2DB.CodeGeneration;
using SQL2DB.Diagnostics;
using SQL2DB.Interop;
using System.Threading.Tasks;

namespace SQL2DB
{
    /// <summary>
    /// This object will detect an existing libdb.dll file, or install one if one not is available.
    /// </summary>
    public static class LibraryInstaller
    {
        /// <summary>
        /// The status detection task that was started.
        /// </summary>
        private static readonly Lazy<Task<LibraryStatus>> _status = new Lazy<Task<LibraryStatus>>(ValidateStatus);

        /// <summary>
        /// Gets a flag that determines if library build is to be enabled. That's when no library exists for the version.
        /// </summary>
        public static bool EnableLibraryBuild { get; set; } = true;

        /// <summary>
        /// This flag determines if the library is checked for invocation.
        /// </summary>
        public static bool EnableLibraryCheck { get; set; } = true;

        /// <summary>
        /// Gets a task that represents the status value of the DBAPI system.
        /// </summary>
        public static Task<LibraryStatus> Status { get { return _status.Value; } }
        /// <summary>
        /// This property determines if the libdb.dll file was successfully initialized.
        /// </summary>
        public static bool IsLibraryInstalled { get { return Status.Result != null; } }
        /// <summary>
        /// Gets or sets the custom distribution URL to be used.
        /// </summary>
        /// <value>
        /// The custom distribution URL.
        /// </value>
        public static string CustomDistributionURL { get; set; }

        /// <summary>
        /// Write a library warning.
        /// </summary>
        private static void Warning(string message, params object[] data) { Log.CreateWarning().WithHeader(message).WithData(data).Submit(); }

        /// <summary>
        /// Gets the ShowInstallation.
        /// </summary>
        private static bool ShowInstallation { get { return ClassTrace.IsTraceEnabled(typeof(EngineInstallerTraceFlag)); } }

        /// <summary>
        /// Start the validation of the library status.
        /// </summary>
        private static Task<LibraryStatus> ValidateStatus()
        {
            // Validation runs on a thread-pool task; because of the Lazy field it starts only
            // once, when Status is first read.
            return Task.Factory.StartNew(ValidateStatusWork);
        }

        /// <summary>
        /// Validate the status of the library.
        /// </summary>
        private static LibraryStatus ValidateStatusWork()
        {
            LibraryStatus status;
            try
            {
                // CHECK: validate the status.
                LibraryDetector lib = new LibraryDetector();

                // INSTALL: The details.
                lib.InstallFileName = "libdb.dll";
                // These settings are read when validation first runs, so changing
                // EnableLibraryBuild, EnableLibraryCheck or CustomDistributionURL after Status has
                // been read has no effect.
                lib.LibraryVersionRequired = LibrarySettings.LibraryVersionRequired;
                lib.IsBuildingSupported = LibraryInstaller.EnableLibraryBuild;
                lib.Builder = new Sql2DbLibraryBuilder()
                {
                    DebugBuild = ClassTrace.IsTraceEnabled(typeof(EngineDebugBuildTraceFlag)),
                    DistributionURL = CustomDistributionURL
                };

                // With the check disabled, no InvocationChecker is set and the library is accepted
                // without being opened.
                if (LibraryInstaller.EnableLibraryCheck)
                    lib.InvocationChecker = CheckLibraryInvocable;

                if (lib.Detect())
                {
                    if (ShowInstallation)
                        Log.CreateDebug().WithSeverity(LogSeverity.information).WithHeader("M3349-17: DB library " + lib.InstallFileName + " version " + lib.AcceptedVersion + " loaded.").Submit();

                    // WasBuilt is left at its default here.
                    status = new LibraryStatus();
                    status.FileName = "libdb.dll";
                    status.InstallationDirectory = lib.InstallationDirectory;
                    status.Version = lib.AcceptedVersion;
                    status.Platform = lib.AcceptedPlatform.ToString();
                    status.Bitness = lib.AcceptedBitness;
                }
                else
                {
                    Warning("E3349-18: DB library was not loaded.");
                    status = null;
                }
            }
            catch (Exception ex)
            { 
                // Every failure, whether in detection, build or invocation, ends as a warning and
                // a null status, so IsLibraryInstalled turns false and nothing is thrown to the
                // caller.
                Warning("W3342-10: DB library installation error:", ex);
                status = null;
            }
            return status;
        }

        /// <summary>
        /// Check the library can be invoked properly.
        /// </summary>
        private static bool CheckLibraryInvocable()
        {
            // The test I can think of is to check the vdb_open entrypoint.
            bool success;
            try
            {
                nint handle;
                // A nonzero return from VdbOpen counts as failure; the handle is closed only after
                // a successful open.
                int ret = VirtualMachine.VdbOpen(out handle);
                if (ret != 0)
                    throw new ApplicationException("E5157-10: DB library open handle failed (" + ret + ").");
                VirtualMachine.VdbClose(handle);
                success = true;
            }
            catch (Exception ex)
            {
                // Exceptions from loading the native library, such as a missing entry point, land
                // here too and give false.
                Warning("W5157-05: DB library invocation error:", ex);
                success = false;
            }
            return success;
        }
    }
}
