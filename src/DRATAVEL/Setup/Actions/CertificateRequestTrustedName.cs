using DORLERIA.Security.Data;
using DRATAVEL.Setup.Abstract;

namespace DRATAVEL.Setup.Actions;

/// <summary>
/// Requests the repository certificate from the certificate authority (by default the one
/// CUBERepositoryCertReq names; the CertificateServiceLocation parameter points elsewhere): the
/// host proves its name by serving the verification code on its port, then the authority signs
/// the key. The credential is kept in the PFX file "NAME.pfx" of the working directory.
/// </summary>
internal class CertificateRequestTrustedName : ConfiguratorAction
{
	protected override async Task ExecuteOverride()
	{
		var c = Configurator;
		var name = c.RepositoryName ?? throw new InvalidOperationException("E4985-23: repository host name required.");

		using (var request = new CUBERepositoryCertReq())
		{
			request.HostName = name;
			request.HostIPAddress = P.RepositoryLocalIPAddress ?? "0.0.0.0";
			request.HostPort = c.ServerPort;
			if (P.CertificateServiceLocation != null)
			{
				request.CertificateServiceLocation = new Uri(P.CertificateServiceLocation);
			}

			var certificates = await request.RequestCertificate();
			var credential = c.Protection.OpenCredential(certificates);

			var parameters = new CredentialParameters();
			parameters.FileName = name + ".pfx";
			parameters.SecurityDirectory = c.WorkingDirectory ?? ".";
			parameters.Password = global::Security.PasswordFactory.FromPlainText("");
			parameters.OverwriteExisting = true;
			c.Protection.Save(credential, parameters);
			credential.SetAttribute("parameters", parameters);

			c.ReportCredential(credential);
			c.CertificateInstalled(credential);
		}
	}
}
