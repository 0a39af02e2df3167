using System;

namespace Security.Interfaces.Catalogs
{
	/// <summary>
	/// Catalog attribute record
	/// </summary>
	public class CatalogAttribute
	{
		/// <summary>
		/// Attribute kind
		/// </summary>
		public int Kind;

		/// <summary>
		/// Attribut value
		/// </summary>
		public byte[] Value;
	}

	/// <summary>
	/// Persistent key record
	/// </summary>
	public class CatalogKeyRecord
	{
		/// <summary>
		/// Key kind
		/// </summary>
		public object KeyKind;

		/// <summary>
		/// Unique key ID within kind
		/// </summary>
		public byte[] KeyID;

		/// <summary>
		/// Optional public key part
		/// </summary>
		public byte[] PublicKey;

		/// <summary>
		/// Private key part
		/// </summary>
		public byte[] PrivateKey;

		/// <summary>
		/// Key labels
		/// </summary>
		public string[] Labels;

		/// <summary>
		/// Key qualifiers
		/// </summary>
		public string[] Qualifiers;

		/// <summary>
		/// Key attributes
		/// </summary>
		public CatalogAttribute[] Attributes;
	}
}
