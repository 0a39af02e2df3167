/*
 * Republishes a named publication to this repository after checking it. Initialize must finish
 * first: it needs PublisherActor, may start a remote diagnostic shell, and mounts the workspace
 * that Accept depends on. Accept turns the requested kind into a validator, searches the
 * repositories listed in the request one at a time, and takes the first manifest whose template
 * matches the kind. It then validates that manifest, captures it, and publishes it again to
 * RepositoryURI, signed by PublisherActor. Dispose closes the workspace and the shell, and either
 * may be absent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Security.Context;
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Shell;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Publisher.Abstract;
using DRATAVEL.Publisher.Validators;
namespace DRATAVEL.Publisher;
/// <summary>
/// Publisher (catalog) service of the repository host, created by name by the web dispatcher when
/// the repository offers cube/people-4981: a publisher request names a publication and the
/// repositories holding it; the service finds its manifest there, validates it by kind, captures it
/// under "@/publisher/..." of its own workspace and publishes it again to this repository.
/// </summary>
public class AONCUBEPublisherService : ICUBE4981PublisherService
{
	private DORLERIAWorkspace _workspace;
	private DORLERIAShellProgram _shell;

	public ISecurityContext PublisherActor { get; set; }
	public string RepositoryURI { get; set; }
	public string LocalCacheDirectory { get; set; }
	public bool EnableDiagnosticShell { get; set; }

	protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(CUBEPublisherValidatorTraceFlag));

	public override string ToString() => GetType().Name;

	public async Task Initialize()
	{
		// This check comes before any other setup, so a missing actor leaves no shell and no
		// workspace behind.
		if (PublisherActor == null)
			throw new InvalidOperationException("E4981-18: CUBE publisher actor required.");
		if (EnableDiagnosticShell)
		{
			_shell = new DORLERIAShellProgram { Security = PublisherActor };
			_shell.InitializeRemoteShell();
		}
		// This sets a static default on RepositoryManager, so every later repository lookup in the
		// process uses this cache directory.
		if (LocalCacheDirectory != null)
			RepositoryManager.DefaultLocalCacheDirectory = LocalCacheDirectory;
		_workspace = new DORLERIAWorkspace
		{
			DefaultSecurity = PublisherActor,
			DefaultRepository = RepositoryManager.Lookup(RepositoryURI),
		};
		// The mount is awaited before the ready message, so Accept sees a mounted workspace once
		// Initialize has returned.
		await _workspace.Mount();
		Log.CreateDebug().WithHeader($"M4981-19: CUBE publisher {PublisherActor.UserName.Quote()} at {RepositoryURI.Quote()} ready.").Submit();
	}

	public async Task<PublisherResponse> Accept(object context, PublisherRequest request)
	{
		// An unknown or null kind name becomes Unspecified, and the switch then rejects it.
		// Enum.TryParse also accepts numeric strings.
		ManifestKind kind = Enum.TryParse(request.ManifestKind, out ManifestKind k) ? k : ManifestKind.Unspecified;
		ManifestValidator validator = kind switch
		{
			ManifestKind.UserManifest => new UserManifestValidator(),
			ManifestKind.RepositoryManifest => new RepositoryManifestValidator(),
			ManifestKind.PublicationFrame => new PublicationFrameValidator(),
			_ => throw new NotSupportedException($"E4981-24: manifest kind {request.ManifestKind.Quote()} was not supported."),
		};
		// The kind is checked before the workspace, so an unsupported kind is reported even when
		// Initialize never ran.
		validator.Collections = _workspace ?? throw new InvalidOperationException("E4981-20: CUBE publisher was not initialized.");
		validator.PublisherActor = PublisherActor;
		validator.FCC = context as IFunctionCallContext;

		IManifestEntry entry = null;
		PublicationRecord record = null;
		// The search uses one anchor, the SHA-256 value of the publication identifier.
		byte[][] anchors = { request.PublicationIdentifier.ToSHA256() };
		// the first manifest of the requested kind found in the repositories of the request is taken
		foreach (IRepositoryLocator repository in RepositoryManager.Lookup(request.Repositories ?? []))
		{
			// Repositories are searched one after another, and each search is awaited before the
			// next one starts.
			var search = await new SearchTask(repository, PublisherActor).WithAnchors(anchors).Start();
			foreach (var header in search.Manifests)
			{
				// Entries whose manifest is null never match the kind and are skipped.
				var found = await _workspace.ManifestCache.GetSearchEntry(header.ContentKey);
				if (found.Manifest?.Template == kind)
				{
					(entry, record) = (found, header.Record);
					// This leaves only the inner loop; the check below then stops the outer loop.
					break;
				}
			}
			if (entry != null)
				break;
		}
		// This also happens when the request lists no repositories, because a null list becomes an
		// empty one.
		if (entry == null)
			throw new ArgumentException($"E4981-21: publication {request.PublicationIdentifier.Quote()} manifest was not found.");
		if (!validator.Validate(entry, record))
			throw new ArgumentException($"E4981-22: publication {request.PublicationIdentifier.Quote()} was not accepted.");

		IManifestEntry captured = await validator.Capture(entry);
		// The copy is published only to this repository's own location, with the validator passed
		// along to the source.
		var source = new RePublicationSource(captured, validator, [RepositoryManager.Lookup(RepositoryURI)], PublisherActor);
		var published = await source.Publish(signer: PublisherActor);
		Log.CreateDebug().WithHeader($"M4981-23: CUBE publisher published {request.PublicationIdentifier.Quote()}:").WithData(published.ToDebugString()).Submit();

		// Disposition is "published" whenever Accept returns; every failure throws instead.
		return new PublisherResponse { PublicationIdentifier = request.PublicationIdentifier, Disposition = "published" };
	}

	public void Dispose()
	{
		// Wait blocks the caller until the workspace is closed.
		_workspace?.Close().Wait();
		_shell?.Dispose();
	}
}
