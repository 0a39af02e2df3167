using System.Collections.Generic;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation;

namespace Communication.Server.HTTP
{
    /// <summary>
    /// Shared by all connections from one remote address: counts the requests they execute and,
    /// unless the server disables the per-client throttle, holds further requests back while
    /// ExecuteLimit of them run.
    /// </summary>
    public class HttpServerClientInfo
    {
        /// <summary>
        /// Requests of one remote address executing at the same time.
        /// </summary>
        public static int ExecuteLimit = 8;

        private readonly HashSet<HttpContextLocal> _executing = new HashSet<HttpContextLocal>();
        private readonly Queue<HttpContextLocal> _waiting = new Queue<HttpContextLocal>();

        private readonly string _ip;

        public HttpServerClientInfo(string ip)
        {
            _ip = ip;
        }

        public override string ToString() => "HttpServerClientInfo(" + _ip + ")";

        /// <summary>
        /// Starts the execution of the context's request now, or queues it until an earlier one
        /// of this client completes; true either way.
        /// </summary>
        public bool QueueExecute(HttpContextLocal context)
        {
            lock (_waiting)
            {
                if (_executing.Count >= ExecuteLimit && !context.S.DisablePerClientThrottle)
                {
                    _waiting.Enqueue(context);
                    return true;
                }
                _executing.Add(context);
            }
            context.S.QueueExecute(context);
            return true;
        }

        /// <summary>
        /// A completed execution or a closed context makes room for the next queued one.
        /// </summary>
        public void ReportContext(HttpContextLocal context, HttpServerClientEvent e)
        {
            if (e != HttpServerClientEvent.ExecuteCompleted && e != HttpServerClientEvent.Closed)
            {
                return;
            }
            var start = new List<HttpContextLocal>();
            lock (_waiting)
            {
                if (!_executing.Remove(context) && _waiting.Contains(context))
                {
                    var others = _waiting.ToArray();
                    _waiting.Clear();
                    foreach (var other in others)
                    {
                        if (other != context)
                        {
                            _waiting.Enqueue(other);
                        }
                    }
                }
                while (_executing.Count < ExecuteLimit && _waiting.Count > 0)
                {
                    var next = _waiting.Dequeue();
                    _executing.Add(next);
                    start.Add(next);
                }
            }
            foreach (var next in start)
            {
                next.S.QueueExecute(next);
            }
        }
    }
}
