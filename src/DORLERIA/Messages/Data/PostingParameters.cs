/*
 * Plain field holders for posting inputs (display name, context publication identifier) and
 * results (publication results, workspace URI).
 */
using DORLERIA.Publications.Data;

namespace DORLERIA.Messages.Data
{
	public class PostingParameters
	{
		public string DisplayName;
		public string ContextPublicationIdentifier;
	}

	public class PostingResult
	{
		public PublicationResultCollection PublicationResults;
		public string WorkspaceURI;
	}
}
