/*
 * A plain set of fields describing one publication write: the action, anchor keys, the content and
 * its type, reader, writer and owner lists, and retention settings.
 */
using System.Collections.Generic;

namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes publication write parameters. 
	/// </summary>
	public class PublicationWriteParameters
	{
		#region Exposed fields

		public string Action;
		public List<byte[]> Anchors;
		public string ContentType;

		public byte[] Content;
		public byte[] ContentKey;
		public string AttachmentIndex;

		public List<string> Readers;
		public List<string> Writers;
		public List<string> Owners;
		public RepositoryRetentionParameters Retention;

		#endregion
	}
}
