/*
 * Reads the authority key identifier extension from its parsed BER node into three optional
 * properties; setting RawData on the base class parses the bytes and then calls ReadNode.
 */
namespace Security.X509.Extensions
{
	using System;

	using Security.X500;
	using global::Serialization.BER;

	public class AuthorityKeyIdentifierExtension : EncodedExtension
	{
		public AuthorityKeyIdentifierExtension()
		{
		}


		public override ObjectIdentifier ID
		{
			get
			{
				return ObjectIdentifiers.AuthorityKeyIdentifierExtension;
			}
		}


		public byte[] KeyId
		{
			get;
			set;
		}


		public GeneralName AuthorityCertificateIssuer
		{
			get;
			set;
		}


		public byte[] AuthorityCertificateSerialNumber
		{
			get;
			set;
		}


		#region Implementation
		/// <summary>
		/// Only context-specific children count: [0] gives the key id bytes, [1] wraps a name whose
		/// first child becomes the issuer, and [2] gives the serial number; any other tag is
		/// skipped, and an absent tag leaves its property null.
		/// </summary>
		protected override void ReadNode()
		{
			foreach (var n in Node.Nodes)
			{
				if (n.Tag.Class == TagClass.CONTEXT)
				{
					switch (n.Tag.Number)
					{
						case 0:
							KeyId = n.Value;
							break;
						case 1:
							AuthorityCertificateIssuer = new GeneralName(n.Nodes[0]);
							break;
						case 2:
							AuthorityCertificateSerialNumber = n.Value;
							break;
					}
				}
			}
		}


		protected override void WriteNode()
		{
			throw new NotImplementedException();
		}
		#endregion
	}
}
