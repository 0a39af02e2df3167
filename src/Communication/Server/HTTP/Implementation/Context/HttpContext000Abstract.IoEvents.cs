/*
 * Defines the I/O-bound events. Send and protocol-upgrade events are waitable tasks with an int
 * result, so the code that queues them can wait on their outcome. The receive-completion event
 * carries the IAsyncResult of the finished read.
 */
using System;
using System.Net.Sockets;

using Common.Stateful;

using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Context
{

    public abstract partial class HttpContext000Abstract
    {
        #region Events

        protected abstract class IoEvent : WaitableEventTask<int>
        {
            /// <summary>
            /// A public mutable field, so the segment can be reassigned after the event is built.
            /// </summary>
            public ArraySegment<byte> Buffer;

            protected IoEvent(ArraySegment<byte> buffer) => Buffer = buffer;


            public override string ToString() => GetType().Name;
        }

        protected class SendStartEvent : HttpContextEventBase { }
        protected class SendBeginEvent : IoEvent
        {
            public SendBeginEvent(ArraySegment<byte> buffer) : base(buffer)
            {
            }
        }

        protected class ReceiveCompleteEvent : HttpContextEventBase
        {
            public readonly IAsyncResult AR;

            public ReceiveCompleteEvent(IAsyncResult ar) => AR = ar;
        }

        protected class ProtocolUpgradeEvent : WaitableEventTask<int>
        {
            public object Parameter { get; }
            public IRawSocketService Service { get; }

            /// <summary>
            /// Keeps the raw socket service that takes over the connection, together with an opaque
            /// parameter stored beside it.
            /// </summary>
            public ProtocolUpgradeEvent(IRawSocketService ws, object rsparam)
            {
                Service = ws;
                Parameter = rsparam;
            }


            public override string ToString() => GetType().Name;
        }

        protected class ProtocolSwitchEvent : HttpContextEventBase { }
        #endregion
    }
}
