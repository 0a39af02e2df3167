/*
 * Event types queued to a synchronizer host. ToString on the root gives the type name, and
 * SynchronizerEvent appends the synchronizer, so a start event prints as "SynchronizerStartEvent("
 * followed by the synchronizer and ")". The start, stop, loaded and terminated events carry only
 * their synchronizer. CollectionEvent and CollectionLoadedEvent carry a collection instead;
 * SynchronizerCollection queues the start and collection-loaded events, and a synchronizer queues
 * the terminated event when it reaches Final.
 */
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using Common;

namespace DORLERIA.Namespaces
{
    #region Subclasses

    public abstract class SynchronizerHostEvent
    {
        public override string ToString()
        {
            return GetType().Name;
        }
    }

    public abstract class SynchronizerEvent : SynchronizerHostEvent
    {
        public readonly ISynchronizer SY;

        public SynchronizerEvent(ISynchronizer sy)
        {
            SY = sy;
        }

        public override string ToString()
        {
            return base.ToString() + "(" + SY + ")";
        }
    }

    internal class SynchronizerStartEvent : SynchronizerEvent
    {
        public SynchronizerStartEvent(ISynchronizer sy)
            : base(sy)
        {
        }
    }

    internal class SynchronizerStopEvent : SynchronizerEvent
    {
        public SynchronizerStopEvent(ISynchronizer sy)
            : base(sy)
        {
        }
    }

    internal class SynchronizerLoadedEvent : SynchronizerEvent
    {
        public SynchronizerLoadedEvent(ISynchronizer sy)
            : base(sy)
        {
        }
    }

    internal class SynchronizerTerminatedEvent : SynchronizerEvent
    {
        public SynchronizerTerminatedEvent(ISynchronizer sy)
            : base(sy)
        {
        }
    }

    /// <summary>
    /// No ToString override here, so collection events print only their type name, without the
    /// collection.
    /// </summary>
    internal class CollectionEvent : SynchronizerHostEvent
    {
        public readonly ISynchronizerCollection C;

        public CollectionEvent(ISynchronizerCollection c)
        {
            C = c;
        }
    }

    internal class CollectionLoadedEvent : CollectionEvent
    {
        public CollectionLoadedEvent(ISynchronizerCollection c)
            : base(c)
        {
        }
    }
    #endregion
}
