/*
 * Concrete synchronizer that binds a collection, a change-set store and an interchange, and owns
 * its own timer scheduler.
 */
using System;
using DORLERIA.Changes;
using DORLERIA.Namespaces;
using DORLERIA.Interfaces;
using Common;

namespace DORLERIA.Synchronizers
{
    internal class ControlledSynchronizer : Synchronizer03Namespace
    {
        public sealed override AttributeName BindingName { get; }

        public override ISynchronizerCollection Collection { get; }

        public override IChangeSetStore Store { get; }

        public override string Name { get; }
        
        public sealed override IInterchange Interchange { get; }

        public override object Repository => Store;

        protected override TimerScheduler Scheduler { get; }

        public ControlledSynchronizer(ISynchronizerCollection c, IChangeSetStore store, IInterchange interchange, AttributeName name)
        {
            Scheduler = new TimerScheduler( );
            // Collection and store are required; interchange and binding name may be null.
            Collection = c ?? throw new ArgumentNullException( );
            Store = store ?? throw new ArgumentNullException( );
            Interchange = interchange;
            BindingName = name;
            // Without a binding path name, the name is the collection path plus the store
            // location, so location L gives "<path>@[L]"; since ?? binds looser than +, the whole
            // concatenation is the fallback.
            Name = name?.PathName ?? c.Path.ToPath( ) + "@[" + store.Location + "]";
        }

        protected override void OnLoaded()
        {
            // The host is told of the load before base processing runs.
            Collection.Host.QueueEvent(new SynchronizerLoadedEvent(this));
            base.OnLoaded( );
        }
    }
}
