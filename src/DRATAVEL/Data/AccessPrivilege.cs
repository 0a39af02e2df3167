/*
 * Access privileges with explicit values; Owner is 9, leaving a gap after Write.
 */
using Common;


namespace DRATAVEL.Data
{
	[PersistedEnumValues]
	public enum AccessPrivilege
	{
		None = 0,
		Read = 1,
		Write = 2,
		Owner = 9
	}
}
