using System.Diagnostics;
using DRATAVEL.Setup.Abstract;
using Platform.Services;

namespace DRATAVEL.Setup.Actions;


#pragma warning disable IDE0040
internal class ServiceInstallation : ConfiguratorAction
{
	public const double ServiceStartTimeout = 20.0;

	public bool ShouldInstall { get;  }

	public bool ShouldStart { get; }

	public ServiceInstallation(bool install = true, bool start = true)
	{
		ShouldInstall = install;
		ShouldStart = start;
	}

	/// <summary>
	/// The service menu's form: with forceUpdate the service is installed (when it is not yet)
	/// and started, without it only started.
	/// </summary>
	public ServiceInstallation(bool forceUpdate) : this(install: forceUpdate, start: true)
	{
	}

	/// <summary>
	/// Install and start are each skipped when already done; the wait loop below runs only when
	/// ShouldStart is set.
	/// </summary>
	protected override async Task ExecuteOverride()
	{
		string sname = P.ServiceName;
		string sdisplay = P.ServiceDisplayName ?? $"CUBE Repository {Configurator.RepositoryName}";
		try
		{
			IServiceInstaller installer = ServiceInstallerFactory.GetServiceInstaller();
			Platform.Services.Data.ServiceStatus status = installer.QueryStatus(sname);
			if (ShouldInstall)
			{
				if (!status.IsInstalled)
					PlatformHelper.InstallRepositoryService(
						sname, Configurator.WorkingDirectory, Configurator.ConfigurationFileName,
						sdisplay);
			}

			if (ShouldStart && !status.IsRunning)
			{
				installer.StartService(sname);
			}

			// wait for service to come up; max 20s
			Stopwatch swatch = Stopwatch.StartNew();  // POST: timer started

			// Polls every 500 ms, so the first check comes after at least half a second; gives up
			// after ServiceStartTimeout seconds.
			if (ShouldStart)
			do
			{
				await Task.Delay(500);
				status = installer.QueryStatus(sname);
				if (status.IsRunning)
					break;
			} while (swatch.Elapsed.TotalSeconds < ServiceStartTimeout);
			if (ShouldStart && !status.IsRunning)
				throw new ApplicationException($"E5003-11: service was NOT started (timeout).");

		}
		catch (Exception error)
		{
			// Every failure, including the timeout above, is wrapped in one exception with the
			// cause as inner exception.
			throw new ApplicationException("E5004-10: service installation failed.", error);
		}
	}
}
#pragma warning restore IDE0040
