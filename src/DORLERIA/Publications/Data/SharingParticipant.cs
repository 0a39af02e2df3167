/*
 * Pairs a user name with a sharing role; the two-argument constructor uses Contributor as the
 * default role.
 */
#region Using directives


#endregion

namespace DORLERIA.Publications.Data;

public class SharingParticipant
{
	public SharingRole Role;
	public string UserName;

	public SharingParticipant()
	{
	}

	public SharingParticipant(string username, SharingRole role = SharingRole.Contributor)
	{
		UserName = username;
		Role = role;
	}
}
