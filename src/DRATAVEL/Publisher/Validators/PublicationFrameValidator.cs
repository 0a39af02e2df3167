/*
 * Validates publication frames and captures each frame manifest under @/publisher/frames/,
 * followed by the To20String form of the SHA-256 of its publication identifier. As a result, the
 * identifier itself never appears in the path. Validation logs the manifest and returns the base
 * result.
 */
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
class PublicationFrameValidator : ManifestValidator
{

	public override string ContentType => "x-application/pub-4381-20-02";
	public override bool Validate(IManifestEntry entry, PublicationRecord pr)
	{
		bool ok = base.Validate(entry, pr);
		Trace(true, $"R5160-07: @PublicationFrameValidator: TODO: validate:", entry.Manifest.ToDebugString());
		return ok;
	}
	protected override string[] GetCapturePath(IManifestEntry entry)
	{
		string pid = GetPublicationIdentifier(entry);
		string path = "@/publisher/frames/" + pid.ToSHA256().To20String();
		return PathBuilder.Parse(path).ToArray();
	}

}
