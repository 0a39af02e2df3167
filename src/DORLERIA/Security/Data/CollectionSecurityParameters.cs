using DORLERIA.Publications;
using Security.Context;

namespace DORLERIA.Security.Data
{
	/// <summary>
	/// provides collection security parameters
	/// </summary>
	public class CollectionSecurityParameters
	{
		/// <summary>
		/// Plain field holder for the collection lookup or creation request; every field may be
		/// null.
		/// </summary>
		public ISecurityContext Actor;           // the acting security context
		public bool AllowCreate;                 // flag to allow creation
		public string CollectionURI;             // the collection URI
		public string OwnerUserName;             // the owner user name
		public IRepositoryLocator Repository;    // the repository
		public ICertificateResolver Resolver;    // the certificate resolver
		public SharingGroup SG;                  // the sharing group
	}
}
