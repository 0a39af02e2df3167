namespace DORLERIA.Messages
{
	/// <summary>
	/// The message fields of a message record; their names are the columns the message spooler
	/// filters by.
	/// </summary>
	public class MessageManifestHeaderRecord
	{
		public string DisplayName;
		public string Recipient;
		public string SignerUserName;
	}
}
