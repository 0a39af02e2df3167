using Common;


namespace DRATAVEL.Data
{
	/// <summary>
	/// Identifies the outcome of a retain request
	/// </summary>
	[PersistedEnumValues]
	public enum RetentionDisposition
	{
		/// <summary>
		/// No specified
		/// </summary>
		Unspecified = 0,
		/// <summary>
		/// A previously active retention policy was selected
		/// </summary>
		Active = 1,
		/// <summary>
		/// Values 2 and 4 are unused; keep existing numbers when adding codes, since the values are
		/// stored.
		/// </summary>
		Inserted = 3,
		Existing = 5,
		NotFound = 6,
		Deleted = 7
	}
}
