namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Key meta-information
	/// </summary>
	public class KeyInfo
	{
		/// <summary>
		/// Introduces key instance
		/// </summary>
		public Key Key { get; set; }

		/// <summary>
		/// True if access to Key.RawValue provides real key material data.
		/// </summary>
		public bool AllowExport { get; set;}

		/// <summary>
		/// True if loaded from trusted storage
		/// </summary>
		public bool IsTrusted { get; set; }

		/// <summary>
		/// True if persisted
		/// </summary>
		public bool IsPersisted { get; set; }

		/// <summary>
		/// Labels if any
		/// </summary>
		public string[] Labels { get; set; }

		/// <summary>
		/// True if key was persisted with "--shared" option.
		/// </summary>
		public bool IsShared { get; set; }

		/// <summary>
		/// Size of key in bits
		/// </summary>
		public int BitLength { get; set; }
	}
}
