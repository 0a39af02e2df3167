/*
 * Explicit error codes; 0 is Success, and the numbering skips from 1 to 5.
 */
using Common;


namespace DRATAVEL.Data
{
	[PersistedEnumValues]
	public enum ErrorStatusCode
	{
		Success = 0,
		Unspecified = 1,

		AccessDenied = 5,
		Unsupported = 6,
		BadSignature = 7
	}
}
