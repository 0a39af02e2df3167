/*
 * Formats a certificate collection as debug text, one line per certificate, or returns a fixed
 * marker string when the collection is null instead of throwing.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DRATAVEL.Extensions
{
	public static class CUBECertificateExtensions
	{

		public static string ToDebugString(this X509Certificate2Collection argument)
		{
			var buffer = new StringBuilder();
			if (argument is not null)
			{
				foreach (var item in argument)
				{
					// The separator goes before every line except the first, so the result never
					// ends with a newline and an empty collection gives an empty string.
					if (0 < buffer.Length) { buffer.AppendLine(); } // not on last
					// A star means the certificate has a private key and a dash means it does not;
					// PadRight aligns subjects to 36 characters but does not shorten longer ones.
					buffer.Append(
						$"D4811-79: {item.GetCertHashString()} {(item.HasPrivateKey ? "*" : "-")} {item.Subject.PadRight(36)}");
				}
			}
			else
			{
				buffer.Append("R5006-02:NullArgument");
			}
			return buffer.ToString();

		}
	}
}
