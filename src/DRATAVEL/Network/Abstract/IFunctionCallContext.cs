/*
 * Read-only, per-call bundle exposing an IDRATAVELDA, an ILocalStreamRepository, the authorization
 * ticket, the notification manager, both dispatcher views and two untyped objects.
 */
using DORLERIA.Streams.Abstract;
using DRATAVEL.Security;


namespace DRATAVEL.Network.Abstract
{
    /// <summary>
    /// Context of a single service function call
    /// </summary>
    public interface IFunctionCallContext
    {
        IDRATAVELDA DA { get; }
        ILocalStreamRepository LSR { get; }
        IAuthorizationTicket Ticket { get; }
        INotificationManager Notifications { get; }
        object HC { get; }
        IWebDispatcher Dispatcher { get; }
        ICubeRepositoryDispatcher DispatcherR { get; }
        object ConsensusNode { get; }

    }
}
