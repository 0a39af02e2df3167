/*
 * Publishes the user manifest and then the repository manifest when the repository connection
 * reports no manifest, or whenever ForcePublication is set. Both publications share one
 * instruction context, and each result is passed to Configurator.CaptureManifestPublished. The
 * session must report Owner as general access; otherwise an exception ends the action before
 * anything is published.
 */
using System.Collections.Specialized;
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Repositories.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Model;
using Common;
using DRATAVEL.Setup.Abstract;

namespace DRATAVEL.Setup.Actions;

#pragma warning disable IDE0040
internal class RepositoryManifestPublication : ConfiguratorAction
{		
				
	public bool ForcePublication { get; set; }

	protected override async Task ExecuteOverride()
	{
		RepositorySessionStatus status = await Configurator.RepositoryConnect(false);
		if (!status.IsManifestAvailable || ForcePublication)
		{
			if (!status.IsManifestAvailable)
				Trace(Verbose, "M4993-20: repository user and manifest unavailable, install ...");
			else
				Trace(Verbose, "M4993-20: repository user and manifest forced publication ...");
			// This check runs only on the publish path, so a repository that already has its
			// manifest passes without owner access.
			if (status.GeneralAccess != "Owner")
				throw new ApplicationException("E4993-19: repository owner access required.");
			await PublishToRepository();
		}
		else
		{
			Trace(Verbose, "M4993-20: repository manifest is available.");
			return;
		}
	}

	private async Task PublishToRepository()
	{
		using (IInstructionContextHolder ic = CreateIC())
		{
			// The user manifest goes first; if it throws, the repository manifest is not
			// attempted.
			await PublishRepositoryOwnerManifest(ic);
			await PublishRepositoryManifest(ic);
		}
	}

	private async Task PublishRepositoryManifest(IInstructionContextHolder ic)
	{
		PublishInstruction publish = new PublishInstruction()
			.WithRepository(Repository, false)
			.WithPublishers(GetPublisherCatalogLocations());
		publish.Kind = ManifestKind.RepositoryManifest;

		publish.DisplayName = P.RepositoryDisplayName;
		publish.Description = P.RepositoryDescription;
		publish.NetworkLocations = GetRepositoryNetworkLocations();
		Trace(Verbose, "M4993-20: publish repository manifest ...");
		await publish.ExecuteAsync(ic);
		Trace(Verbose, $"M5264-27: repository manifest published:",
			publish.ManifestPublished.ToDebugString());
		Configurator.CaptureManifestPublished(publish.ManifestPublished);
	}

	private async Task PublishRepositoryOwnerManifest(IInstructionContextHolder ic)
	{
		PublishInstruction publish = new PublishInstruction()
			.WithRepository(Repository, false)
			.WithPublishers(GetPublisherCatalogLocations());
		publish.Kind = ManifestKind.UserManifest;

		publish.DisplayName = P.RepositoryDisplayName;
		publish.Description = P.RepositoryDescription;
		Trace(Verbose, "M4993-20: publish user manifest ...");
		await publish.ExecuteAsync(ic);
		Trace(Verbose, $"M5265-02: repository owner manifest published:",
			publish.ManifestPublished.ToDebugString());
		Configurator.CaptureManifestPublished(publish.ManifestPublished);
	}

	/// <summary>
	/// Yields the one configured catalog location, or an empty sequence when ManifestCatalog is
	/// null.
	/// </summary>
	private IEnumerable<string> GetPublisherCatalogLocations()
	{
		string? loc = P.ManifestCatalog;
		if (loc != null)
			yield return loc;
	}

	private string? GetRepositoryNetworkLocations()
	{
		List<string> locations = new List<string>();
		if (P.Protocols.Contains("crrp"))
		{
			NameValueCollection query = new NameValueCollection();
			// Spaces, commas and semicolons all separate endpoints; empty pieces are dropped, and
			// each endpoint becomes its own repeated r parameter.
			foreach (string v in P.CubeNetRelayEndpoints.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
				query.Add("r", v);
			locations.Add($"crrp:{P.HostName}?{UriConverter.EncodeQueryString(query)}");
		}

		if (P.Protocols.Contains("https"))
		{
			locations.Add($"https://{P.HostName}:" + (P.RepositoryLocalHttpPort ?? "4712") + "/");
		}

		return locations.Any() ? locations.ToSeparatorList(" ") : null;
	}
}
#pragma warning restore IDE0040
