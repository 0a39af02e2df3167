/*
 * Predicate contract that decides whether given credential selection parameters count as a member.
 */
using BRIVOTEC.Security.Data;


namespace BRIVOTEC.Security
{
	public interface ICredentialSelector
	{
		bool IsMember(CredentialSelectionParameters argument);
	}
}
