/*
 * Two-state membership result; Unavailable is 0, so it is the default.
 */
namespace Security.P4536
{
	public enum GroupMemberDisposition
    {
		Unavailable,
		Present,
	}
}
