/*
 * Holds what a search returns for a location: the matching records and their manifest headers.
 */
#region Using directives

using DORLERIA.Repositories;

#endregion

namespace DORLERIA.Publications.Data;

public class PublicationSearchResult
{
	public string Location;
	public PublicationRecord[] Publications;
	public PublicationManifestHeader[] Manifests;
}
