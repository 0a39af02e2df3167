using DRATAVEL.Security;
using DRATAVEL.Setup.Abstract;

namespace DRATAVEL.Setup.Actions;

/// <summary>
/// Creates a self-signed repository certificate for the repository name, kept in the PFX file
/// "NAME.pfx" of the working directory, and installs it as the repository credential.
/// </summary>
internal class CertificateRequestSelfSigned : ConfiguratorAction
{
	protected override Task ExecuteOverride()
	{
		var c = Configurator;
		var name = c.RepositoryName ?? throw new InvalidOperationException("E4985-23: repository host name required.");

		Trace(true, "M4985-24: creating self-signed certificate for " + name + " ...");
		var credential = HostCertificateLoader.CreateCredential(c.Protection, name, c.RepositoryLocation, name + ".pfx", c.WorkingDirectory ?? ".");

		c.ReportCredential(credential);
		c.CertificateInstalled(credential);
		return Task.CompletedTask;
	}
}
