/*
 * Outcome codes for an attach operation, with Failed at 9, apart from 0 to 4.
 */
namespace DRATAVEL.Data
{
	public enum AttachDisposition
	{
		Selected = 0,
		Inserted = 1,
		Updated = 2,
		Deleted = 3,
		NotFound = 4,
        Failed = 9
    }
}
