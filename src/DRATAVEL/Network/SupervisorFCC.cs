/*
 * Function call context with settable service slots and no host context. DispatcherR exposes the
 * same Dispatcher object through the repository dispatcher interface, so both views share one
 * instance.
 */
using DORLERIA.Streams.Abstract;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;

namespace DRATAVEL.Network
{
    class SupervisorFCC : IFunctionCallContext
    {
        public IDRATAVELDA DA { get; set; }
        public ILocalStreamRepository LSR { get; set; }
        public IAuthorizationTicket Ticket { get; set; }
        public INotificationManager Notifications { get; set; }
        public object HC => null;
        public IWebDispatcher Dispatcher { get; set; }
        public ICubeRepositoryDispatcher DispatcherR => Dispatcher;
        public object ConsensusNode { get; set; }
    }
}
