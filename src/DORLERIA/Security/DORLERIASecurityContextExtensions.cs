using System.Security.Cryptography.X509Certificates;

using Common;

using Security.Context;
using Security.P4536.Data;

#if DEBUG
#endif

using DORLERIA.Configuration;

using DORLERIA.Streams;

namespace DORLERIA.Security
{
	public static class DORLERIASecurityContextExtensions
	{
		#region Token extraction

		public static byte[] GetEncodedCertificate(this ISecurityContext security)
		{
			return security.GetX509Certificate2(false).RawData;
		}

		public static byte[] GetEncodedPkcs7(this ISecurityContext security)
		{
			var c7x = security.GetX509CertificateCollection();

			return c7x.Export(X509ContentType.Pkcs7);
		}

		public static GroupSignerReference GetGroupSignerReference(this ISecurityContext security)
		{
			return new GroupSignerReference()
			{
				UserName = security.UserName,
				KeyIdentifier = security.IsTrustedName ? security.KeyIdentifier : null
			};
		}
		#endregion
	}
}
