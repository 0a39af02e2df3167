/*
 * Carries a single publication identifier to search for, with no other criteria.
 */
#region Using directives


#endregion

namespace DORLERIA.Publications.Data;

public class PublicationSearchParameters
{
	public string PublicationIdentifier;
}
