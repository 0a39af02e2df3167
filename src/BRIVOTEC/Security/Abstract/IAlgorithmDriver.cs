/*
 * Contract for encrypting, decrypting, signing and verifying byte arrays under a key passed as an
 * untyped object.
 */
namespace BRIVOTEC.Security.Abstract
{
	public interface IAlgorithmDriver
	{
		byte[] Encrypt(object key, byte[] content);
		byte[] Decrypt(object key, byte[] content);

		byte[] Sign(object key, byte[] content);
		bool Verify(object key, byte[] content, byte[] signature);
	}
}
