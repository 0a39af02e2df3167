/*
 * Installs, removes, starts, stops, queries and sets the startup mode of named system services,
 * using configurable account credentials and dependencies.
 */
using System;
using Platform.Services.Data;

namespace Platform.Services
{
    public interface IServiceInstaller
    {
        String AccountName { get; set; }
        String Password { get; set; }
        String[] ServiceDependencies { get; set; }
        Boolean IsWindows { get; }

        void StartService(String servicename);
        /// <summary>
        /// Timeout defaults to 20.0 when omitted.
        /// </summary>
        void StopService(String servicename, double timeout = 20.0);
        ServiceStatus QueryStatus(String servicename);
        void InstallService(String imagepath, String servicename, String displayname);
        void UnInstallService(String servicename);
        void EnableService(String servicename, StartupMode serviceStartupMode);
    }
}
