/*
 * Selects attaching or detaching; Attach is zero, hence the default.
 */
namespace DRATAVEL.Data
{
	public enum AttachAction
	{
		Attach = 0,
		Detach = 1
	}
}
