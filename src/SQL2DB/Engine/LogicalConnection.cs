/*
 * Base for a per-caller connection that has a process-wide unique ID and queues the messages
 * produced while it executes; subclasses define how it is released.
 */
using System.Collections.Generic;
using System.Threading;
using SQL2DB.Interfaces;
using SQL2DB.Op;

namespace SQL2DB.Engine
{
    internal abstract class LogicalConnection
    {
        private readonly Queue<EngineMessage> _messages;
        protected readonly int _id;

        private static int _lcseed;

        protected LogicalConnection()
        {
            _messages = new Queue<EngineMessage>();
            // Interlocked increment on a shared seed gives each connection a distinct ID, which
            // also appears in ToString as DBLC(n).
            _id = Interlocked.Increment(ref _lcseed);
        }

        public abstract void Release();

        public int ID => _id;
        public IEnumerable<EngineMessage> Messages => _messages;

        public bool CatalogPending { get; set; }

        public override string ToString()
        {
            return "DBLC(" + _id + ")";
        }

        /// <summary>
        /// Messages are kept in arrival order; Messages enumerates the live queue.
        /// </summary>
        public void AddResultMessage(EngineMessageKind kind, string messagetext)
        {
            _messages.Enqueue(new EngineMessage(kind, messagetext));
        }
    }
}
