/*
 * Internal tags for put and get commands and their results; each result tag is its command plus
 * 0x40, e.g. 0x2 becomes 0x42.
 */
namespace BRIVOTEC.Storage.Data
{
	 enum SerializationIdentifier
	{
		PutCommand = 0x1,
		GetCommand = 0x2,
		PutResult = 0x41,
		GetResult = 0x42
	}
}
