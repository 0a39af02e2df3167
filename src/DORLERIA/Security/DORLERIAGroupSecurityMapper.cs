/*
 * Builds a group security mapper for one collection URI from a collection manager's settings. It
 * uses a certificate resolver made over the workspace and the workspace's manifest cache. The
 * repository and acting security context come from the caller or, when null, from the workspace
 * defaults.
 */
using Common;

using Security.Context;
using Security.P4536;

using DORLERIA.Streams;
using DORLERIA.Manifest;
using DORLERIA.Security.Data;
using DORLERIA.Security.Collections;

namespace DORLERIA.Security
{
	public class DORLERIAGroupSecurityMapper : GroupSecurityMapper
	{
		public DORLERIAGroupSecurityMapper(ICollectionManager workspace, string groupuri, IRepositoryLocator repository = null, ISecurityContext security = null)
		{
			Resolver = new DORLERIACertificateResolver(workspace);

			Repository = repository ?? workspace.DefaultRepository;

			Actor = security ?? workspace.DefaultSecurity;

			ManifestCache = workspace.ManifestCache;

			CollectionURI = groupuri;
		}
	}
}
