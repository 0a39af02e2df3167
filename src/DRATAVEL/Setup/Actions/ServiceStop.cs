/*
 * Stops the configured service only when its status reports it running, passing 20.0 as the stop
 * wait; otherwise nothing happens.
 */
using DRATAVEL.Setup.Abstract;
using Platform.Services;

namespace DRATAVEL.Setup.Actions;

internal class ServiceStop : ConfiguratorAction
{		
	protected override Task ExecuteOverride()
	{
        string sname = P.ServiceName;
        IServiceInstaller installer = ServiceInstallerFactory.GetServiceInstaller();
        Platform.Services.Data.ServiceStatus status = installer.QueryStatus(sname);
        if (status.IsRunning)
            installer.StopService(sname, 20.0);
		return Task.FromResult(0);
	}
}
