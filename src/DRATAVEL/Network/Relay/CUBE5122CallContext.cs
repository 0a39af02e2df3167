/*
 * Gives relay function calls a call context built from one dispatcher and one authorization
 * ticket; every other member is derived from the dispatcher.
 */
namespace DRATAVEL.Network.Relay;

using DORLERIA.Streams.Abstract;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;

internal class CUBE5122CallContext: IFunctionCallContext
{
	/// <summary>
	/// Asks the dispatcher for the ticket's accessor on every read, so no accessor is cached here.
	/// </summary>
	public IDRATAVELDA DA => this.Dispatcher.GetDatabaseAccessor(this.Ticket);

	public IWebDispatcher Dispatcher {get;}

	public ILocalStreamRepository LSR => this.Dispatcher.LSR;

	public IAuthorizationTicket Ticket {get;}

	public INotificationManager Notifications => this.Dispatcher.Notifications;

	/// <summary>
	/// HC and ConsensusNode are always null in this context.
	/// </summary>
	public object? HC => null;
	public ICubeRepositoryDispatcher DispatcherR => this.Dispatcher;
	public object? ConsensusNode => null;

	public CUBE5122CallContext(IWebDispatcher dispatcher,IAuthorizationTicket ticket)
	{
		this.Dispatcher = dispatcher;
		this.Ticket = ticket;
	}
}
