/*
 * Maps each manifest kind to behaviour flags and a default container path. Any kind not listed
 * falls to the default branch.
 */
namespace DORLERIA.Manifest
{
	public static class ManifestKindClassifier
	{
		public static  bool HasParticipants(this ManifestKind kind)
		{
			switch(kind)
			{
				case ManifestKind.ChatConversation:
				case ManifestKind.MemberGroup:
				case ManifestKind.SubordinateGroup:
				case ManifestKind.OrganizationGroup:
				case ManifestKind.Posting:
					return true;

				default: return false;
			}
		}
		/// <summary>
		/// Posting has participants, yet it is excluded here.
		/// </summary>
		public static  bool IsPublicationRequired(this ManifestKind kind)
		{
			switch(kind)
			{
				case ManifestKind.ChatConversation:
				case ManifestKind.MemberGroup:
				case ManifestKind.SubordinateGroup:
				case ManifestKind.OrganizationGroup:     
					return true;

				default: return false;
			}
		}
		public static string GetDefaultContainerPath(this ManifestKind kind)
		{
			string folder;
			switch(kind)
			{
				// Concatenating null yields an empty string, so PrivateFolder returns "/".
				case ManifestKind.PrivateFolder : folder = null ;break;
				case ManifestKind.SharedFolder: folder = "Shared"; break;
				case ManifestKind.ChatConversation: folder = "Conversations"; break;
				// Every other kind, including groups and Posting, maps to "/Publications".
				default: folder = "Publications";break;
			}
			return "/"+folder;
		}
		public static bool IsNotificationRequired(this ManifestKind kind)
		{
			switch(kind)
			{
				case ManifestKind.OrganizationGroup:
				case ManifestKind.SubordinateGroup:
				case ManifestKind.MemberGroup:
				return true;
				default: return false;
			}
		}
		public static  bool HasCollectionSecurity(this ManifestKind kind)
		{
			switch(kind)
			{
				case ManifestKind.OrganizationGroup:
				case ManifestKind.SubordinateGroup:
				case ManifestKind.MemberGroup:
				return true;
				default: return false;
			}
		}
	}
}
