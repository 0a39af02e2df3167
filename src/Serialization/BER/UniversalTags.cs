/*
 * Declares universal and context-specific tags as public static fields. TagSet's static
 * constructor reflects over every Tag-typed field here to build TagSet.Universal, taking any
 * TagDescriptor attribute for the name and data format. Tag.GetDataFormat falls back to that set.
 */
namespace Serialization.BER
{
	/// <summary>
	/// Provides context free fundamental universal tags.
	/// </summary>
	/// <remarks>Value X.690 (08/2015) [1]</remarks>
	public static class UniversalTags
	{
		// [1] Table 1 -> Universal Class Tag Assignments
			
		public static Tag BOOLEAN = new X690Tag(TagClass.UNIVERSAL, false, 1);

		/// <summary>
		/// INTEGER's format sends it to the hex branch of the pretty printer, the same branch
		/// unmarked tags reach.
		/// </summary>
		[TagDescriptor(EncodeAs=TagDataFormat.integer)]
		public static Tag INTEGER = new X690Tag(TagClass.UNIVERSAL, false, 2);
		public static Tag BIT_STRING = new X690Tag(TagClass.UNIVERSAL, false, 3);
		public static Tag OCTET_STRING = new X690Tag(TagClass.UNIVERSAL, false, 4);
		public static Tag NULL = new X690Tag(TagClass.UNIVERSAL, false, 5);

		/// <summary>
		/// This format makes the pretty printer decode the contents into dotted text through
		/// ObjectIdentifier.
		/// </summary>
		[TagDescriptor(EncodeAs = TagDataFormat.objectidentifier)]
		public static Tag OBJECT_IDENTIFIER = new X690Tag(TagClass.UNIVERSAL, false, 6);

		public static Tag ENUMERATED = new X690Tag(TagClass.UNIVERSAL, false, 10);
		[TagDescriptor(EncodeAs = TagDataFormat.text)]
		public static Tag UTF8String = new X690Tag(TagClass.UNIVERSAL, false, 12);
		/// <summary>
		/// These are constructed, so bit 0x20 is set in their single identifier octet, and the TLV
		/// parser reports ENTER for them.
		/// </summary>
		public static Tag SEQUENCE = new X690Tag(TagClass.UNIVERSAL, true, 16);
		public static Tag SET_OF = new X690Tag(TagClass.UNIVERSAL, true, 17);

		[TagDescriptor(EncodeAs = TagDataFormat.text)]
		public static Tag PrintableString = new X690Tag(TagClass.UNIVERSAL, false, 19);

		[TagDescriptor(EncodeAs = TagDataFormat.text)]
		public static Tag T61String = new X690Tag(TagClass.UNIVERSAL, false, 20);

		[TagDescriptor(EncodeAs = TagDataFormat.text)]
		public static Tag IA5String = new X690Tag(TagClass.UNIVERSAL, false, 22);

		/// <summary>
		/// The pretty printer shows date-format values as UTF-8 text, like the string types.
		/// </summary>
		[TagDescriptor(EncodeAs = TagDataFormat.date)]
		public static Tag UTCTime = new X690Tag(TagClass.UNIVERSAL, false, 23);

		[TagDescriptor(EncodeAs = TagDataFormat.date)]
		public static Tag GeneralizedTime = new X690Tag(TagClass.UNIVERSAL, false, 24);

		[TagDescriptor(EncodeAs = TagDataFormat.text)]
		public static Tag BMPString = new X690Tag(TagClass.UNIVERSAL, false, 30);

		/// <summary>
		/// Context-specific tags 0 to 2, each declared primitive and constructed. With no
		/// attribute, their descriptor name is the field name.
		/// </summary>
		public static Tag CS0P = new X690Tag(TagClass.CONTEXT, false, 0);
		public static Tag CS1P = new X690Tag(TagClass.CONTEXT, false, 1);
		public static Tag CS2P = new X690Tag(TagClass.CONTEXT, false, 2);
		public static Tag CS0C = new X690Tag(TagClass.CONTEXT, true, 0);
		public static Tag CS1C = new X690Tag(TagClass.CONTEXT, true, 1);
		public static Tag CS2C = new X690Tag(TagClass.CONTEXT, true, 2);
	}
}
