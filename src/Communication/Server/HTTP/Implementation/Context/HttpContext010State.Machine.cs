/*
 * Holds per-execution bookkeeping and the private state machine that drives a context. The machine
 * starts in Initial and dispatches queued events to the handlers that the context registers. After
 * each state change it calls back into the context, so the context's enter and leave hooks run.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using Common;
using Common.Stateful;
using Communication.Server.HTTP.Abstract;


namespace Communication.Server.HTTP.Implementation.Context
{
    public abstract partial class HttpContext010State
    {
        protected struct ExecState
        {
            public bool Completed;

            public int AsyncFlag;

            /// <summary>
            /// Example: after AsyncStart the flag is 1, so completion is held back even when
            /// Completed is set; AsyncWait moves it to 2 and completion may go ahead. A flag of 0
            /// means no async phase was started.
            /// </summary>
            public bool CanComplete => (0 == AsyncFlag || 2 == AsyncFlag) && Completed;

            public void AsyncStart() => AsyncFlag = 1;
            public void AsyncWait() => AsyncFlag = 2;

            public bool HasFailed;
        }


        private class Machine : EventStateMachine<object, IoState>
        {
            readonly HttpContext010State _parent;

            /// <summary>
            /// The parent reference is needed for the state-change callback; the machine begins in
            /// Initial, which is the state StartEvent expects.
            /// </summary>
            public Machine(HttpContext010State parent) : base(new Initial()) => this._parent = parent;

            protected override void OnBeforeEventProcess(object e) => base.OnBeforeEventProcess(e);
            protected override void OnAfterEventProcess(object e) => base.OnAfterEventProcess(e);

            protected override void OnAfterStateChange(IoState sold, IoState snew)
            {
                base.OnAfterStateChange(sold, snew);
                _parent.OnStateChanged(sold, snew);
            }
        }
    }
}
