using System.Collections.Generic;
using System.Text;

namespace Serialization.BER
{
	/// <summary>
	/// For looking up builtin universal BER tag names.
	/// </summary>
	public class TagNameMap : Dictionary<string, string>
	{
		private static TagNameMap universalTagNames;

		/// <summary>
		/// Adds one element to this unviersal tag name map.
		/// </summary>
		private void Add(Tag tag, string name)
		{
			// The key is uppercase hex of the encoded tag with no line breaks. For example,
			// SEQUENCE (0x20|16) gives "30".
			var key = Utility.BinaryToHex(tag.GetBytes(),int.MaxValue,0);
			this[key] = name;
		}

		/// <summary>
		/// Returns the builtin name map.
		/// </summary>
		public static TagNameMap UniversalTagNames
		{
			get
			{
				// create this map on demand
				if(null==universalTagNames)
				{
					universalTagNames = new TagNameMap();
					universalTagNames.Add(UniversalTags.INTEGER, "INTEGER");
					universalTagNames.Add(UniversalTags.SEQUENCE, "SEQUENCE");
					universalTagNames.Add(UniversalTags.SET_OF, "SET OF");
					universalTagNames.Add(UniversalTags.OBJECT_IDENTIFIER, "OBJECT IDENTIFIER");
					universalTagNames.Add(UniversalTags.OCTET_STRING, "OCTET STRING");
					universalTagNames.Add(UniversalTags.BIT_STRING, "BIT STRING");
					universalTagNames.Add(UniversalTags.NULL, "NULL");
					universalTagNames.Add(UniversalTags.PrintableString, "PrintableString");
					universalTagNames.Add(UniversalTags.UTCTime, "UTCTime");
					universalTagNames.Add(UniversalTags.T61String, "T61String");
					universalTagNames.Add(UniversalTags.UTF8String, "UTF8String");
				}
				return universalTagNames;
			}
		}

		/// <summary>
		/// Given a BER tag, looks up the ASN-1 name of the tag.
		/// </summary>
		/// <param name="tag"></param>
		/// <returns>Returns a string such as "SEQUENCE" or "[A1B2C3]"</returns>
		public string GetASN1Name(Tag tag)
		{
			byte[] tagBytes = tag.GetBytes();
			var key = Utility.BinaryToHex(tagBytes, int.MaxValue, 0);
			if(this.ContainsKey(key))
			{
				return TagNameMap.universalTagNames[key];
			}
			// Unknown tags render as their encoding in hex inside brackets.
			return "[" + Utility.BinaryToHex(tagBytes, int.MaxValue, 0) + "]";
		}
	}
}
