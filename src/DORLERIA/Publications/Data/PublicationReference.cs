/*
 * Links to a publication by identifier and relation name, with an optional icon and repository
 * location.
 */
#region Using directives


#endregion

namespace DORLERIA.Publications.Data;

public class PublicationReference
{
	public string IconRID;

	public string PublicationIdentifier;

	public string Relation;

	public string RepositoryLocation;

	/// <summary>
	/// Leaves every field null.
	/// </summary>
	public PublicationReference()
	{}

	public PublicationReference(string uri, string relation)
	{
		PublicationIdentifier = uri;
		Relation = relation;
	}
}
