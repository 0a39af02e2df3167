namespace Security
{
	/// <summary>
	/// A key bank entry.
	/// </summary>
	public class Key
	{
		/// <summary>
		/// Identifier of the key; ToDebugString formats it with To20String.
		/// </summary>
		public byte[] ID;

		public object Algorithm;

		public bool HasPrivate;

		public byte[] RawData;
	}
}
