/*
 * Validates user manifests, which are captured under @/publisher/users/ followed by the
 * publication identifier, taken as the user name. Validate requires a signature in the publication
 * record from that user name. It also loads the certificate from the entry and requires the
 * manifest to list exactly one repository. Any failed check or exception is logged as a warning
 * and returns false rather than propagating.
 */
using System;
using System.Linq;
using Common;
using Security.Context;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Converters;
using DORLERIA.Content;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Streams;
using DORLERIA.Extensions;
using DRATAVEL.Publisher.Abstract;
namespace DRATAVEL.Publisher.Validators;
class UserManifestValidator : ManifestValidator
{
	public override string ContentType => "x-application/pub-4381-20-01";
	public override bool Validate(IManifestEntry entry, PublicationRecord pr)
	{
		bool ok = false;
		IPublicationManifest m = entry.Manifest;
		try
		{
			Check(base.Validate(entry, pr));
			var username = m.PublicationIdentifier;
			// check if there's a signature for the publication with this publisher identifier
			var signature = pr.Signatures.Where(s => s.UserName == username).FirstOrDefault();
			Check(null != signature, "E4982-11: signature required.");
			// load credentials
			var cc = DORLERIACertificateLoader.LoadCertificate(Collections, entry, null).Result;
			Trace(Verbose, $"R4982-14: TODO: certificate to be published:", cc.GetX509CertificateCollection().ToDebugString());
			// interpret
			var repositories = m.Repositories.Select(RepositoryManager.Lookup).ToArray();
			// Each listed repository is resolved through RepositoryManager.Lookup before counting,
			// so zero repositories fail this check, as do two or more.
			Check(1 == repositories.Length, "E4982-15: LIMITATION: exactly one repository required.");
			ok = true;
		}
		catch (Exception x)
		{
			x = x.PruneToSignificant();
			Warning(true, $"W4982-12: user manifest publication validation error:", x);
		}
		return ok;
	}

	protected override string[] GetCapturePath(IManifestEntry entry)
	{
		string path;
		string username = GetPublicationIdentifier(entry);
		// The identifier is appended as given, and the combined string is then parsed into path
		// segments.
		path = $"@/publisher/users/" + username;
		return PathBuilder.Parse(path).ToArray();
	}
}
