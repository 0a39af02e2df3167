namespace DRATAVEL.Security
{
	/// <summary>
	/// Callback interface for an attachment signing provider
	/// </summary>
	public interface IAttachmentSigner
	{
		/// <summary>
		/// The key id selects the signing key; Verify must be called with the same id.
		/// </summary>
		byte[] Sign(string keyid, byte[] tobesigned);
		bool Verify(string keyid, byte[] tobesigned, byte[] verifydata);
	}
}
