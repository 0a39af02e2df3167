using Common;


namespace DRATAVEL.Data
{
	/// <summary>
	/// Specifies which objects is subject to a retention action
	/// </summary>
	[PersistedEnumValues]
	public enum RetentionKind
	{
		/// <summary>
		/// The action is for content only
		/// </summary>
		Content = 0,
		/// <summary>
		/// The action is for attachment only
		/// </summary>
		Attachment = 1
	}
}
