/*
 * Handles resolve requests by trying the compiled cache first, then the type tree. When both miss
 * and the resolver is not Ready, it starts loading and parks the request. Once the state becomes
 * Ready, all parked requests are queued again so they are searched against the filled tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Implementation.TypeResolver
{
    // Responsibility: idle type resolving [requests queued]
    internal abstract class TypeResolver05Request : TypeResolver04Types
    {
        private readonly Queue<TryResolveEvent> _pending;

        public TypeResolver05Request()
        {
            _pending = new Queue<TryResolveEvent>();
            this.AddHandler<TryResolveEvent>(ProcessTryResolve);
        }

        protected override void OnStateChanged(ResolverState sold, ResolverState snew)
        {
            base.OnStateChanged(sold, snew);

            if (snew is Ready)
            {
                // Parked requests go back through the event queue instead of being processed
                // inline, so they pass through ProcessTryResolve again.
                while (_pending.Any())
                {
                    this.QueueEvent(_pending.Dequeue());
                }
            }
        }

        protected override void ProcessTryResolve(TryResolveEvent e)
        {
            var wasqueued = false;
            Exception? exception = null;

            try
            {
                if (false == TrySearchCache(e))
                {
                    if(false == TrySearchTree(e))
                    {
                        // Once the resolver is Ready, a miss completes right away with a null
                        // result instead of waiting.
                        if (State is not Ready)
                        { 
                            this.StartLoading();
                            _pending.Enqueue(e);
                            wasqueued = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            { 
                exception = exc; // Defer processing.
            }

            // A parked request is not completed here; it completes on its later pass, so each
            // request completes once. Search exceptions, such as multiple matches, are passed on
            // through Complete.
            if (false == wasqueued)
            {
                e.Complete(exception); // MARK2255-08 Avoid multiple completion calls.
            }
        }
    }
}
