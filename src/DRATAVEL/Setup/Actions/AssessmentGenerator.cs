/*
 * Fills its own AssessmentStatus from the configurator's state, then picks one indication from the
 * flags. Connecting to the repository is tried only when the configuration is complete and the
 * service runs. A failed attempt is logged when verbose and never stops the assessment.
 */
using System.Net;
using DRATAVEL.Setup.Abstract;
using DRATAVEL.Setup.Data;

namespace DRATAVEL.Setup.Actions;

/// <summary>
/// Assesses the host: elevation, configuration, host name, certificate, service and connection;
/// the indication names the first thing that is missing, in that order.
/// </summary>
internal class AssessmentGenerator : ConfiguratorAction
{
	/// <summary>
	/// This is a new status owned by the action, separate from the configurator's Status.
	/// </summary>
	public AssessmentStatus Status { get; } = new AssessmentStatus();

	protected override async Task ExecuteOverride()
	{
		var s = Status;
		var c = Configurator;

		s.IsElevationActive = c.IsProcessElevated;
		s.IsConfigurationValid = c.ParametersAreComplete();
		// This flag is recorded but does not affect the indication.
		s.IsDatabaseAvailable = P.DataDirectory != null && Directory.Exists(P.GetDataDirectory());
		s.IsHostNameResolved = await ResolvesAsync(P.HostName);

		var credential = c.Credential;
		s.IsCertificateAvailable = credential != null;
		s.IsCertificateTrustedName = credential?.IsTrustedName == true;
		s.RepositoryKeyIdentifier = credential?.KeyIdentifier;

		// Without a service name, both service flags stay as AssessmentStatus initializes them.
		if (P.ServiceName != null)
		{
			var service = PlatformHelper.GetRepositoryServiceStatus(P.ServiceName);
			s.IsServiceInstalled = service.IsInstalled;
			s.IsServiceRunning = service.IsRunning;
		}

		// The connection is tried only where a repository service runs to answer it.
		if (s.IsConfigurationValid && s.IsServiceRunning)
		{
			try
			{
				s.IsConnectionWorking = (await c.RepositoryConnect(false)).IsConnected;
			}
			catch (Exception x)
			{
				// After a failure, IsConnectionWorking keeps its earlier value.
				Trace(Verbose, "W5003-44: repository connection failed: " + x.Message);
			}
		}

		// For example, an elevated process with a valid configuration, a resolved host name, a
		// certificate and an installed but stopped service gives ServiceStart.
		s.Indication = !s.IsElevationActive ? AssessmentIndication.ElevationRequired
			: !s.IsConfigurationValid ? AssessmentIndication.ConfigurationRequired
			: !s.IsHostNameResolved ? AssessmentIndication.DnsConfiguration
			: !s.IsCertificateAvailable ? AssessmentIndication.CertificateRequired
			: !s.IsServiceInstalled ? AssessmentIndication.ServiceInstall
			: !s.IsServiceRunning ? AssessmentIndication.ServiceStart
			: !s.IsConnectionWorking ? AssessmentIndication.ConnectionFails
			: AssessmentIndication.ReadyToRun;
	}

	private static async Task<bool> ResolvesAsync(string hostname)
	{
		// An empty or null host name counts as unresolved, and DNS is not queried.
		if (string.IsNullOrEmpty(hostname))
		{
			return false;
		}
		try
		{
			// Resolving to zero addresses also gives false, and any DNS exception is caught below
			// as false.
			return 0 < (await Dns.GetHostAddressesAsync(hostname)).Length;
		}
		catch (Exception)
		{
			return false;
		}
	}
}
