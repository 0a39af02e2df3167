/*
 * Policy enabled flag; Disabled is zero, so an unset value reads as disabled.
 */
using Common;


namespace DRATAVEL.Data
{
	[PersistedEnumValues]
	public enum PolicyDisposition
	{
		Disabled = 0,
		Enabled = 1
	}
}
