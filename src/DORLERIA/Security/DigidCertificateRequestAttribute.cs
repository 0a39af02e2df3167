/*
 * Builds non-critical X.509 extensions that list requested repository locations or service names.
 * Each value list is encoded as a BER SEQUENCE of UTF8String items in the order given, and two
 * public factory methods choose which of the two identifiers the extension carries.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using Serialization.BER;

using DORLERIA.Configuration;

namespace DORLERIA.Security
{
	public class DigidCertificateRequestAttribute : X509Extension
	{
		public const string RequestedRepositoriesExtensionOID = "1.3.6.1.3.64584.4994.2";
		public const string RequestedServicesExtensionOID = "1.3.6.1.3.64584.4994.3";

		#region Construction

		/// <summary>
		/// The false argument marks the extension as non-critical.
		/// </summary>
		private DigidCertificateRequestAttribute(string oid, params string[] servicenames) : base(oid, EncodeBody(servicenames), false)
		{
		}

		#endregion
		#region Factory methods

		public static X509Extension CreateServiceNames(params string[] names)
		{
			return new DigidCertificateRequestAttribute(RequestedServicesExtensionOID, names);
		}

		public static X509Extension CreateRepositoryLocations(params string[] uris)
		{
			return new DigidCertificateRequestAttribute(RequestedRepositoriesExtensionOID, uris);
		}
		#endregion
		#region Encoding

		/// <summary>
		/// An empty array gives an empty SEQUENCE.
		/// </summary>
		private static byte[] EncodeBody(string[] servicenames)
		{
			return BERNode.CreateSequence
				(
					servicenames.Select(s => BERNode.CreateUTF8String(s)).ToArray()
				)
				.GetOuterBytes();
		}
		#endregion
	} // class DigidCertificateRequestAttribute
}
