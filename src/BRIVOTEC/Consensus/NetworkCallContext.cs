/*
 * Carries the services a function call uses as settable properties: database access, local
 * streams, the authorization ticket, notifications and dispatchers. The consensus node is fixed at
 * construction.
 */
using DORLERIA.Streams.Abstract;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;

namespace BRIVOTEC.Consensus;

internal class NetworkCallContext: IFunctionCallContext {
	#region IFunctionCallContext: Members
	public IDRATAVELDA DA {get;set;}
	public ILocalStreamRepository LSR {get;set;}
	public IAuthorizationTicket Ticket {get;set;}
	public INotificationManager Notifications { get; set; }
	public object HC { get; set; }
	public IWebDispatcher Dispatcher { get; set; }
	public ICubeRepositoryDispatcher DispatcherR { get; set; }
	/// <summary>
	/// Typed as object, so handlers cast it back to IConsensusNode, as the host managers do.
	/// </summary>
	public object ConsensusNode { get; }
	#endregion

	public NetworkCallContext(IConsensusNode node){
		this.ConsensusNode = node;
	}
}
