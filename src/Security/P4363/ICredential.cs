/*
 * A credential identified by key id and user name that turns IDatabaseKeyHandle keys into byte
 * arrays and back.
 */
using System.Security.Cryptography;
using Security.Interfaces.Passwords;

namespace Security.P4363
{
	public interface ICredential
    {
		string KeyIdentifier { get; }
		string UserName { get; }
		ICredentialParameters Parameters { get; }
		byte[] ExportEncryptionKey(IDatabaseKeyHandle argument);
        IDatabaseKeyHandle ImportEncryptionKey(byte[] argument);
    }    
}
