/*
 * Validates repository manifests and captures each one under @/publisher/repositories/ followed by
 * the host name taken from its Location property, so every host maps to one stored manifest.
 */
using System;
using System.Linq;
using Common;
using Security.Context;
using DORLERIA;
using DORLERIA.Converters;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Streams;
using DRATAVEL.Publisher.Abstract;
namespace DRATAVEL.Publisher.Validators;
class RepositoryManifestValidator : ManifestValidator
{
	public override string ContentType => "x-application/pub-4504-17-repository";
	/// <summary>
	/// Throws ApplicationException through Check if the base rule fails; otherwise it logs the
	/// manifest and returns true.
	/// </summary>
	public override bool Validate(IManifestEntry entry, PublicationRecord pr)
	{
		// check 1
		Check(base.Validate(entry, pr));
		Trace(true, LogSeverity.restraint, $"R5265-12: TODO: validate repository manifest to be published:", entry.Manifest.ToDebugString());
		return true;
	}
	protected override string[] GetCapturePath(IManifestEntry entry)
	{
		string? locstr = entry.Manifest.GetPropertyText("Location");
		// CHECK
		if (null == locstr)
		{
			throw new ArgumentException("E5265-10: missing 'Location' element.");
		}
		// difference domain hostname and full hostname
		locstr = UriDiscriminator.GetHostName(locstr);
		if (!NameValidation.ValidateHostName(locstr))
		{ 
			throw new ArgumentException("E5265-11: hostname argument was not accepted.");
		}
		string path = "@/publisher/repositories/" + locstr;
		return PathBuilder.Parse(path).ToArray();
	}
}
