/*
 * Job states with Scheduled and Running in the 100s, Succeeded at 200 and Failed at 400.
 */
using Common;


namespace DRATAVEL.Data
{
	[PersistedEnumValues]
	public enum JobDisposition
	{
		Scheduled = 100,
		Running = 130,

		Succeeded = 200,
		Failed = 400
	}
}
