/*
 * Registers a group certificate payload through the repository's subscription service, sending it
 * as manifest content with the action "register" and a fixed content type, and returns the
 * service's subscription result.
 */
using System;
using System.Threading.Tasks;

using Common;

using DORLERIA.Security;
using DORLERIA.Security.Data;

using Security;
using Security.Context;

namespace DORLERIA.Replication
{
	public class GroupCertificateSupplier
	{
		public static async Task<SubscriptionResult> RegisterGroupCertificate( IRepositoryLocator repository , ISecurityContext actor , byte[] egmc )
		{
			repository.GetRepositoryService( out ISubscriptionService service , actor );
			var args = new SubscriptionParameters();
			args.Action = "register";
			args.ContentType = "quasadex/gmc-4537-09";
			args.Content = egmc;
			return await service.RegisterManifest( args );
		}
	}
}
