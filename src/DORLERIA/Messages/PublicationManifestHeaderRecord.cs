using System;

namespace DORLERIA.Messages
{
	/// <summary>
	/// The publication fields of a message record; their names are the columns the message
	/// spooler sorts and filters by.
	/// </summary>
	public class PublicationManifestHeaderRecord
	{
		public DateTime PublicationTime;
		public string PublicationIdentifier;
		public string ConversationRoot;
	}
}
