using System;
using Common;
using Common.Tokenization;
using Security.ECIC;
using Security.ECIC.Elements;
using Security.Interfaces.Certificates;

namespace Security
{
	/// <summary>
	/// Extension helpers that reach certificate services through GetService.
	/// </summary>
	public static class ICertificateExtensions
	{
		/// <summary>
		/// Return the public key associated with the certificate.
		/// </summary>
		/// <param name="p">The certificate.</param>
		/// <returns>The public key bank entry.</returns>
		public static Key GetPublicKey(this ICertificate p)
		{
			// Throws if the certificate does not expose ICertificateKey.
			return p.GetService<ICertificateKey>().GetKey();
		}

		/// <summary>
		/// Validate self-contained structures of a certificate and return the keys associated with the certificate.
		/// </summary>
		/// <param name="c">The <see cref="ICertificate">certificate</see> to be validated.</param>
		/// <param name="p">The security service provider.</param>
		/// <returns>The <see cref="Key">public key</see> bank entries.</returns>
		public static Key[] Validate(this ICertificate c, IServiceProvider p)
		{
			return c.GetService<ICertificateValidation>().Validate(p);
		}

		public static string ToDebugString(this ICertificate c)
		{
			var tw = new TokenWriter();

			tw.Write("M2197-26: certificate ["+c.GetType().Name+"]");

			if (c is IECICertificate)
			{
				Key[] entryKeys;
				int   entryIndex = 0;

				var ec = (IECICertificate)c;

				// The chain keys line up by index with the chain entries, so entryKeys must be at
				// least as long as Chain.
				entryKeys = ec.GetChainKeys();

				tw.Indent();

				foreach (ImplicitCertificate e in ec.Chain)
				{
					tw.WriteLine();
					// The name is padded to 40 columns so the key IDs line up in the output.
					tw.Write(e.UPN.PadRight(40));

					tw.WriteSpace();

					tw.Write(entryKeys[entryIndex++].ID.To20String());

					tw.Indent();

					foreach (Constraint constraint in e.Constraints)
					{
						tw.WriteLine();
						tw.Write("- "+constraint);
					}

					tw.UnIndent();
				}

				tw.UnIndent();
			}

			return tw.Text;
		}
	}
}
