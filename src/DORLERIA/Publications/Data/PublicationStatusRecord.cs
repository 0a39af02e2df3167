/*
 * Summarizes a publication's status: author, identifier, display name and description, manifest
 * kind, references, event history, and creation and modification times.
 */
#region Using directives

using DORLERIA.Manifest;
using DORLERIA.Validation;
using Common;
using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public class PublicationStatusRecord
{
	public string      Author;

	public string      PublicationIdentifier;

	public string      DisplayName;

	public string      Description;

	public ManifestKind ManifestKind;

	public List<PublicationReference> References;

	public List<PublicationHistoryRecord> History;

	public DateTime CreationTime;

	public DateTime ModifiedTime;
}
