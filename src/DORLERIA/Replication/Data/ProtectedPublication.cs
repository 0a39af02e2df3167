/*
 * Wraps protected content together with a key identifier or cryptogram source used to unprotect
 * it.
 */
using DORLERIA.Publications.Data;
using DORLERIA.Security.Data;

namespace DORLERIA.Replication.Data
{
	public class ProtectedPublication
	{
		public string   KeyIdentifier;
		public byte[]   ProtectedContent;
		public CryptogramSource KeySource;
	}
}
