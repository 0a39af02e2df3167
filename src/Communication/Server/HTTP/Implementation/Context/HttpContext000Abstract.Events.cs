/*
 * Defines the event objects that the context's state machine dispatches on. Most are empty classes
 * whose runtime type alone selects a handler. The Event enum groups simple flow signals that all
 * go through one handler. CloseEvent and ErrorEvent carry a payload, and each class traces under
 * its type name.
 */
namespace Communication.Server.HTTP.Implementation.Context
{
    public abstract partial class HttpContext000Abstract
    {
        protected abstract class HttpContextEventBase
        {
            public override string ToString() => GetType().Name;
        }

        protected enum Event
        {
            /// <summary>
            /// RequestHiWater sets the hi-water flag and starts execution if it has not been
            /// initiated; RequestLowWater clears the flag and restarts receiving once the reader is
            /// ready.
            /// </summary>
            RequestHiWater, RequestLowWater,
            ExecuteInitiate, ExecuteSchedule, ServerBusy, IdleTimeout, ExecuteAsyncStart, ExecuteAsyncWait
        }

        protected class StartEvent : HttpContextEventBase { }
        protected class SecurityStartEvent : HttpContextEventBase { }

        protected class RequestCompleteEvent : HttpContextEventBase { }

        protected class TimeoutEvent : HttpContextEventBase { }

        protected class ReceiveStartEvent : HttpContextEventBase { }
        protected class ReceiveProcessEvent : HttpContextEventBase { }

        protected class ExecuteRunEvent : HttpContextEventBase { }
        protected class ExecuteContinueEvent : HttpContextEventBase { }

        protected class ExecuteCompletedEvent : HttpContextEventBase { }
        protected class TransactionCompletedEvent : HttpContextEventBase { }
        protected class EndTransactionEvent : HttpContextEventBase { }

        protected class ResponseDeliveredEvent : HttpContextEventBase { }

        protected class SetCloseAfterEvent : HttpContextEventBase { }
        protected class CloseEvent : HttpContextEventBase
        {
            /// <summary>
            /// Any object describing why the connection closes, such as a string tag or the event
            /// that caused it; ToString tolerates null.
            /// </summary>
            public readonly object Reason;

            public CloseEvent(object reason) => Reason = reason;
            /// <summary>
            /// Example: a reason of "idle-timeout" traces as CloseEvent(idle-timeout), and a null
            /// reason gives CloseEvent().
            /// </summary>
            public override string ToString() => base.ToString() + "(" + Reason?.ToString() + ")";
        }

        protected class CleanupCompletedEvent : HttpContextEventBase { }
        protected class ErrorEvent : HttpContextEventBase
        {
            public readonly System.Exception Error;

            public ErrorEvent(System.Exception ex) => Error = ex;
            /// <summary>
            /// Shows only the exception type, e.g. ErrorEvent(IOException), not its message.
            /// </summary>
            public override string ToString() => base.ToString() + "(" + Error.GetType().Name + ")";
        }

        protected class ExecuteErrorEvent : ErrorEvent { public ExecuteErrorEvent(System.Exception ex) : base(ex) { } }

        protected class TerminalErrorEvent : ErrorEvent { public TerminalErrorEvent(System.Exception ex) : base(ex) { } }
    }
}
