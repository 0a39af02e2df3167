using Common;


namespace DRATAVEL.Data
{
	/// <summary>
	/// Identifier codes for retention requests
	/// </summary>
	[PersistedEnumValues]
	public enum RetentionAction
	{
		/// <summary>
		/// Zero means no action was given.
		/// </summary>
		Unspecified = 0,
		/// <summary>
		/// Readonly retention inquiry
		/// </summary>
		Inquiry = 1,
		/// <summary>
		/// Retain request, if not already retained
		/// </summary>
		Retain = 2,
		/// <summary>
		/// Unretain request, if retained
		/// </summary>
		Unretain = 3,
		/// <summary>
		/// Delete request, if not retained, regardless of any
		/// potential existing references
		/// </summary>
		Delete = 4,
		/// <summary>
		/// Enumerates all policies, avoid enumeration overhead
		/// </summary>
		PolicyListing = 5,
		/// <summary>
		/// Or retention policies, return only policies for store
		/// </summary>
		StreamListing = 6
	}
}
