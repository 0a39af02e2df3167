/*
 * Protocol data unit: a message type plus optional public key and content bytes.
 */
namespace Security.P5191.Data
{
	internal class P5191DU
	{
		public MessageType TypeID;
		public byte[] pubkey = null;
		public byte[] content = null;
	}
}
