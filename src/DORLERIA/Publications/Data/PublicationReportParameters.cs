/*
 * Gathers the inputs of a publication report: actor, author, manifest kind, display name and
 * description, timestamp, the individual publication results and the references.
 */
#region Using directives

using DORLERIA.Changes;
using DORLERIA.Manifest;
using System.Collections.Generic;
using System;

#endregion

namespace DORLERIA.Publications.Data;

public class PublicationReportParameters
{
	public string Actor;

	public string Author;

	public ManifestKind ManifestKind;

	public string DisplayName;

	public string Description;

	public DateTime Timestamp;

	public List<PublicationResult> PublicationResults;

	public List<PublicationReference> References;
}
