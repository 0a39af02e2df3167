/*
 * Pairs a publication identifier with the per-publication results of an announcement.
 */
#region Using directives

using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public class AnnouncementResult
{
	public List<PublicationResult> Results;

	public string PublicationIdentifier;
}
