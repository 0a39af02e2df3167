/*
 * Session that creates an MI client lazily and forwards queries to it. The first query in Initial
 * moves the session to Connecting, whose entry action starts CreateClient. Queries that arrive in
 * the meantime are held in _waitingqueries. A ready client moves the session to Connected and
 * requeues the held queries. A creation failure becomes an ErrorEvent, moves the session to Failed
 * and passes the error to the held queries. In Connected each query goes to Client.Query, and its
 * outcome returns as a QueryCompletedEvent that completes the original event.
 */
using System;
using MIF.Abstract;
using Common;
using Common.Stateful;
using System.Threading.Tasks;


namespace MIF.Monitor
{
    public class MISession : MISourceBase
    {
        private class Connecting : StatefulObject.StateBase   {  }
        private class Connected : StatefulObject.StateBase
        {
            public IMIClient Client { get; }
            public Connected(IMIClient client) { Client = client; }
        }
        private class Failed : StatefulObject.StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error) { Error = error; }
        }
        private class ConnectedEvent : StatefulObject.EventBase
        {
            public IMIClient Client { get; }
            public ConnectedEvent(IMIClient client) { Client = client; }
        }
        private class QueryCompletedEvent : StatefulObject.EventBase
        {
            public Exception Error { get; }
            public QueryEvent Previous { get; }
            /// <summary>
            /// Stores the result into the query event when this event is created, so Result is
            /// already set before Complete is called.
            /// </summary>
            public QueryCompletedEvent(QueryEvent previous, MIResult result, Exception error)
            {
                this.Error = error;
                this.Previous = previous;
                this.Previous.Result= result;
            }
        }

        public string Identifier { get; }
        /// <summary>
        /// Null unless the session is in Connected.
        /// </summary>
        public IMIClient Client => (this.State as Connected)?.Client;

        private readonly WaitableEventQueue<QueryEvent> _waitingqueries;

        public MISession(string sessionid)
        {
            this.Identifier = sessionid ?? throw new ArgumentNullException(nameof(sessionid));
            this._waitingqueries = new WaitableEventQueue<QueryEvent>();

            this.AddHandler<ConnectedEvent>(this.ProcessConnected);
            this.AddHandler<QueryEvent>(this.ProcessQuery);
            this.AddHandler<QueryCompletedEvent>(this.ProcessQueryCompleted);
        }

        /// <summary>
        /// Returns an already completed task with an MIClient built from null. Subclasses can
        /// override it to create the client another way.
        /// </summary>
        protected virtual Task<IMIClient> CreateClient() => Task.FromResult((IMIClient) new MIClient(null));

        protected override void OnStateChanged(StatefulObject.StateBase sold, StatefulObject.StateBase snew)
        {
            base.OnStateChanged(sold, snew);
            if (snew is Connecting)
                this.OnEnterConnecting();
            else if (State is Connected)
                this._waitingqueries.Requeue(e => this.QueueEvent(e));
            else if (State is Failed failed)
                this._waitingqueries.Complete(failed.Error);
        }

        private void OnEnterConnecting()
        {
            // The continuation only queues events. A faulted task produces an ErrorEvent, and
            // otherwise the created client goes to ProcessConnected.
            this.CreateClient().ContinueWith(t =>
                                            {
                                                Exception x = t.Exception;
                                                if (x != null)
                                                    this.QueueEvent(new ErrorEvent(x));
                                                else 
                                                    this.QueueEvent(new ConnectedEvent(t.Result));
                                            });
        }
        private void ProcessConnected(ConnectedEvent e)
        {
            if (State is Connecting)
                SetState(new Connected(e.Client));
            else
                ReportUnhandledEvent(e);
        }
        private void ProcessQuery(QueryEvent e)
        {
            bool triggered = false;
            Exception error = null;

            try
            {
                // The first query starts the connection and then falls through, so it is held like
                // any query that arrives during Connecting.
                if (State is Initial)
                    SetState(new Connecting());

                if (State is Connecting)
                {
                    _waitingqueries.Enqueue(e);
                    triggered = true;
                }
                else if (State is Connected)
                    triggered = TriggerQuery(e);
                else
                    throw new InvalidOperationException("E4106-27: MI query not possible in state [" + State + "].");
            }
            catch (Exception xc) { error = xc; }

            // Every path that neither holds nor sends the query throws. A query is therefore
            // completed here only with an error.
            if (!triggered)
                e.Complete(error);
        }
        private void ProcessQueryCompleted(QueryCompletedEvent e)
        {
            // Completion runs through Task.Run, outside the handler that processes this event.
            Task.Run(() => e.Previous.Complete(e.Error));
        }
        protected override void ProcessError(ErrorEvent e)
        {
            base.ProcessError(e);
            if (!(State is Failed))
                SetState(new Failed(e.Error));
        }
        private bool TriggerQuery(QueryEvent e)
        {
            Trace(ShowIO, LogSeverity.highlight, "M4861-07: ----> MI/Session query ...");

            // On success the result is passed along with a null exception. Otherwise the result is
            // null and the task's exception is passed.
            Client.Query(e.Parameters).ContinueWith(t =>
                                                {
                                                    Trace(ShowIO,"M4861-07: <---- MI/Session result ...");
                                                    if (t.Status == TaskStatus.RanToCompletion)
                                                        this.QueueEvent(new QueryCompletedEvent(e, t.Result, t.Exception));
                                                    else
                                                        this.QueueEvent(new QueryCompletedEvent(e, null, t.Exception));
                                                });
            // Always true, so a sent query is completed only through its QueryCompletedEvent.
            return true;
        }
    }
}
