namespace Platform.Services
{
    /// <summary>
    /// Hands out the installer that talks to the platform's service manager. No service manager is
    /// reachable from this code, so the installer handed out is the stand-in in stubs/servicemanager.
    /// </summary>
    public class ServiceInstallerFactory
    {
        public ServiceInstallerFactory()
        {
        }

        public static IServiceInstaller GetServiceInstaller() => new StandInServiceInstaller();
    }
}
