using Serialization.BER;

namespace Common
{
	public static partial class ByteArrayExtensions
	{
		/// <summary>
		/// The BER (DER) tree of the data as indented text, e.g. of a certificate or a CMS message.
		/// </summary>
		public static string ToPrettyString(this byte[] data)
		{
			return Utility.BerPrettyPrint(BERNode.Parse(data));
		}
	}
}
