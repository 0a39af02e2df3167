/*
 * Stops the configured service if it is running, passing 20.0 as the stop wait, then uninstalls it
 * if it is installed; both checks use one status read taken beforehand.
 */
using DRATAVEL.Setup.Abstract;
using Platform.Services;
using Platform.Services.Data;

namespace DRATAVEL.Setup.Actions;

internal class ServiceRemoval : ConfiguratorAction
{		
	protected override Task ExecuteOverride()
	{
        string sname = P.ServiceName;
        IServiceInstaller installer = ServiceInstallerFactory.GetServiceInstaller();
        ServiceStatus status = installer.QueryStatus(sname);
        if (status.IsRunning)
            installer.StopService(sname, 20.0);
        if (status.IsInstalled)
            installer.UnInstallService(sname);
		return Task.FromResult(0);
    }
}
