/*
 * Derives a user name from an X509Certificate2, preferring subject alternative names and falling
 * back to the principal name built from the subject.
 */
namespace Security.X509
{
	using System;
	using System.Linq;
	using System.Collections;
	using System.Collections.Generic;

	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	using global::Serialization.BER;

	using Security.X500;
	using Security.Converters;


	public static class X509ToUserNameConverter
	{
		public static string ExtractUserName(this X509Certificate2 c)
		{
			List<string> names = c.GetSubjectAlternateNames().ToList();

			if (names.Count == 0)
			{
				DistinguishedName dname = new DistinguishedName(c.SubjectName.RawData);
				names.Add(DistinguishedNameConverter.ConvertToPrincipalName(dname));
			}

			if (names.Count == 0)
			{
				throw new ArgumentException("R5087-17: unable to extract username from X.509 certificate.");
			}

			// The first name found wins, in extension and child order.
			return names.First();
		}


		public static IEnumerable<string> GetSubjectAlternateNames(this X509Certificate2 c)
		{
			var exts = 
				from e in c.Extensions.Cast<X509Extension>()
				where e.Oid.Value == "2.5.29.17"
				select e;

			// Runs lazily as an iterator, so no parsing happens until the result is enumerated, as
			// ToList does in ExtractUserName.
			foreach (X509Extension x in exts)
			{
				BERNode san = BERNode.Parse(x.RawData);
				foreach (BERNode n in san.Nodes)
				{
					if (n.Tag == UniversalTags.CS1P)
					{
						yield return n.GetUTF8String();
					}
					else if (n.Tag == UniversalTags.CS2P)
					{
						yield return n.GetUTF8String();
					}
				}
			}
		}
	}
}
