using DRATAVEL.Data;
using global::Security.Context;

namespace DRATAVEL.Security
{
	public static class AttachmentSignatureExtensions
	{
		/// <summary>
		/// The signer named by the signature: its user name and key identifier.
		/// </summary>
		public static SignerReference GetSignerReference(this AttachmentSignature signature)
		{
			return new SignerReference { UserName = signature.UserName, KeyIdentifier = signature.KeyIdentifier };
		}
	}
}
