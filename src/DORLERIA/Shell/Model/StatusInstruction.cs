/*
 * Implements the "status" command, which prints diagnostic snapshots to the context. It covers the
 * parameters, a general table of configuration, user, directory and runtime details, the database
 * library status, block device containers, the "@" inventory collection and the application
 * server. Each section is built as an object and rendered through ToDebugString. The last four
 * sections appear only when their source is present. NormalizePath rewrites slashes to the
 * platform separator so that paths print the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DORLERIA.Collections;
using DORLERIA.Configuration;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Web.DAV;
using Common;
using SQL2DB;
using SQL2DB.BlockDevices;

namespace DORLERIA.Shell.Model;

[CommandName("status")]
internal class StatusInstruction : InstructionModel
{
    public static StatusInstruction Parse(IEnumerable<string> tokens)
    {
        return new StatusInstruction();
    }

    public override void Execute(IInstructionContext ic)
    {
        ic.Print("D4810-12: actual parameters:\n" + ic.Parent.ActualParameters.ToDebugString());

        // Username falls back to "anonymous" when the context has no security, and
        // RepositoryLocation stays null when there is no repository.
        ic.Print("D4810-13: general status:\n" + new
        {
            ConfigurationFile = ic.Parent.ConfigurationFile,
            Username = ic.GetSecurity()?.UserName ?? "anonymous",
            RepositoryLocation = ic.GetRepository()?.Location,
            DORLERIASecurityDirectory = NormalizePath(DORLERIAConfiguration.SecurityDirectory),
            DORLERIASettingsDirectory = NormalizePath(DORLERIAConfiguration.SettingsDirectory),
            ProtectionContainerDir = NormalizePath(ic.Parent.ContainerLocation),
            DataCacheDirectory = RepositoryManager.Instance.LocalStreamCache.PhysicalLocation,
            DotNetVersion = Environment.Version,
            DotNetFramework = RuntimeInformation.FrameworkDescription,
            OperatingSystemArchitecture = RuntimeInformation.OSArchitecture,
            OperatingSystemDescription = RuntimeInformation.OSDescription,
            ProcessBitness = Environment.Is64BitProcess ? 64 : 32,
            OperatingSystemVersionString = Environment.OSVersion.ToString(),
            CLRVersion = GetDotNetVersion(),
            PathSeparator = Path.DirectorySeparatorChar,
            WorkspaceCreated = ic.IsWorkspaceCreated
        }.ToDebugString());

        // The type pattern skips this section when LIBDBStatus is null or of another type.
        if (ic.Parent.LIBDBStatus is LibraryStatus libraryStatus) {
            ic.Print("D4810-06: database library status:\n" + libraryStatus.ToDebugString());
        }

        // Materialised once so that the emptiness check and the loop see the same list.
        var blockDevices = BlockDeviceManager.Instance.Containers.ToList();

        if (blockDevices.Any()) {
            ic.Print("D4810-10: block device containers:");

            foreach (BlockDeviceContainer bdc in blockDevices) {
                // Keys are padded to 30 characters so that the physical paths line up in a column.
                ic.Print("D4810-11: " + bdc.ContainerKey.PadRight(30) + "|" + bdc.PhysicalPath);
            }
        }

        ICollectionManagerEntry? inventory = ic.Collections.OpenCollection(new[] { "@" }, false);

        if (inventory != null) {
            // CachingStatus may be null, in which case the connection string and container file
            // print as null.
            var status = new
            {
                ConnectionString = inventory.CachingStatus?.ConnectionString,
                ContainerFile = NormalizePath(inventory.CachingStatus?.ContainerFile),
                CollectionURI = inventory.CollectionURI
            };

            ic.Print("D4582-05: workspace inventory collection:\n" + status.ToDebugString());
        }

        AONDAVWebServer server = ic.Parent.Server;

        // The server's state and address are read only after the null check.
        if (server != null) {
            var status = new
            {
                RootDirectory = server.Location,
                IsRunning = server.IsRunning ? "running" : "NOT running",
                Uri = server.Address.ToString()
            };

            ic.Print("D5147-04: application server status:\n" + status.ToDebugString());
        }
    }

    /// <summary>
    /// Converts every slash to the current platform's separator. On Windows "a/b" becomes "a\b";
    /// elsewhere "a\b" becomes "a/b". Null input stays null.
    /// </summary>
    private string? NormalizePath(string? argument)
    {
        if (Path.DirectorySeparatorChar == '\\') {
            return @argument?.Replace("/", @"\");
        }

        return @argument?.Replace(@"\", "/");
    }

    /// <summary>
    /// Scans the modules loaded in the current process for one named clr.dll, compared
    /// case-insensitively, and returns its product version. The first match ends the scan; if no
    /// such module is loaded, the result is null.
    /// </summary>
    private string? GetDotNetVersion()
    {
        static bool IsCLR(ProcessModule module)
        {
            return module.ModuleName.Equals("clr.dll", StringComparison.OrdinalIgnoreCase);
        }

        string? clrVersion = null;

        foreach (ProcessModule module in Process.GetCurrentProcess().Modules) {
            if (IsCLR(module)) {
                clrVersion = module.FileVersionInfo.ProductVersion;
                break;
            }
        }

        return clrVersion;
    }
}
