/*
 * Declares a message header with action, content type and content key fields.
 */
using System;

namespace BRIVOTEC.Consensus.Data
{
    public class ManifestMessageHeader
	{
		public string Action;
		public string ContentType;
		public byte[] ContentKey;
	}
}
