/*
 * Public entry points of the resolver. Each call queues an event and, where a result is needed,
 * blocks in WaitAndValidate until a handler completes that event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Common.Implementation.TypeResolver
{
    internal class TypeResolver0Z : TypeResolver09Diagnostics
    {
        /// <summary>
        /// Queues a populate request, optionally waiting for its completion.
        /// </summary>
        public void Populate(bool wait)
        {
            if(wait)
            {
                QueueEvent(new PopulateEvent()).WaitAndValidate();
            } else
            {
                // Without waiting, the event is queued from a started task, so the caller does not
                // block even on queueing.
                var task = new Task(() => 
                    {
                        QueueEvent(new PopulateEvent());
                    });

                task.Start();
            }
        }

        public bool TryResolve(string suffix, IEnumerable<Type>? types, out Type? type)
        {
            // TryResolveEvent goes through the cache, the tree, or a wait for loading, and the
            // result is null when nothing matched.
            type
                = QueueEvent(new TryResolveEvent(suffix, types))
                .WaitAndValidate()
                .Result;

            return type is not null;
        }

        public IEnumerable<Type> GetAllTypes()
        {
            // Populating runs to completion first, so the tree or cache is filled before all types
            // are read.
            Populate(true);
            return QueueEvent(new AllTypesEvent())
                .WaitAndValidate().Result;
        }
    }
}
