/*
 * Declares the state, event and context types that the consensus node's state machine works with.
 * Each NodeState subclass marks one phase of the node's lifecycle, and the node tests its current
 * phase by type. The event classes are queued to the state machine, and the node's constructor
 * registers a handler for most of them. ReplicationEvent captures a distributed state's master
 * list and its replication observers, and ReplicationCompleteEvent carries the outcome back to the
 * same machine. TransactContext gathers the replies produced while one incoming message is
 * handled.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Common.Stateful;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Consensus.Abstract
{
    // +Inactive +Inject +Recover +Ready
    public partial class ConsensusNode
    {
        /// <summary>
        /// Base of every lifecycle state. The node checks its phase with type tests such as State
        /// is Ready, so each phase is its own class and holds no data beyond its entry time.
        /// </summary>
        protected abstract class NodeState : StateBase
        {
            /// <summary>
            /// Set in the constructor, so it records in UTC when the state object was created,
            /// which is when the node passes a new instance to SetState.
            /// </summary>
            public DateTime TimeEntered { get; set; }
            public NodeState()
            {
                TimeEntered = DateTime.UtcNow;
            }

        }

        /// <summary>
        /// Abstract, so the node is never in Setup itself. CreateStatusMessage treats any state
        /// deriving from it like Injection: it sends an injection intent together with the instance
        /// certificate.
        /// </summary>
        protected abstract class Setup : NodeState                      // form connections only with trusted peers.
        {
            protected Setup() {; }
        }

        protected class Inactive : NodeState                            // causes node to remain un-loaded
        {
            public Inactive() {; }
        }

        /// <summary>
        /// Entering this state makes the node queue LoadDatabaseStartEvent, which starts loading
        /// consensus keys from the database.
        /// </summary>
        protected class Loading : NodeState                             // load and activate persistent state machines
        {
            public Loading() {; }
        }

        protected class Injection : NodeState                           // form connections only with trusted peers.
        {
            public Injection() {; }
        }

        /// <summary>
        /// Entered from Injection once the certificate exchange has finished and the node is a
        /// member. Left for Ready when ContingentSynchronizedEvent arrives.
        /// </summary>
        protected class Recovery : NodeState                            // node recovery
        {
            public Recovery() {; }
        }

        protected class Ready : NodeState                               // node recovery and integration complete, now service operational
        {
            public Ready() {; }
        }

        /// <summary>
        /// Reached from Ready by setting IsDisabled to true. Setting IsDisabled back to false while
        /// in this state throws.
        /// </summary>
        protected class Disabled : NodeState                            // permanant node error recovery needed
        {
            public Disabled() {; }
        }

        #region State Machine Events

        protected class LoadDatabaseStartEvent : EventBase                   // start loading persistent data.          
        {
            public LoadDatabaseStartEvent() { ;}
        }

        protected class LoadDatabaseCompleteEvent : EventBase                   // synchronized all distributed state-machines.          
        {
            public LoadDatabaseCompleteEvent() { ;}
        }

        protected class ContingentSynchronizedEvent : EventBase             // synchronized all contingent-monitors.
        {
            public ContingentSynchronizedEvent() { ;}
        }

        protected class NodeSetChangedEvent : EventBase                     // raised when the node set contingency changes.
        {
            public NodeSetChangedEvent() { ;}
        }

        /// <summary>
        /// The caller receives this event's Task when the event is queued. The node calls Complete
        /// with the error when queueing fails, and ReplicationCompleteEvent stores the result on
        /// the event.
        /// </summary>
        protected class ReplicationEvent : WaitableEventTaskBase<ConsensusReplicationResult>               // initiation from IDistributedState.
        {
            public NetworkAddress[] AddressList { get; }                                    // peers
            public DateTime LastModifiedMaster { get; }                                     // LastModifiedMaster
            public MasterList ML { get; }                                                   // distributed list
            public HashSet<IReplicationObserver> Observers { get; }                         // composite master pulls
            public bool Push { get; }                                                       // push/pull operation

            public ReplicationEvent(IDistributedState ds, bool push)
            {
                Push = push;                                                                        // save the replication direction
                // Throws ArgumentNullException when the distributed state has no master list, so
                // every event holds a list.
                ML = ds.MasterList ?? throw new ArgumentNullException();                            // master list
                LastModifiedMaster = ds.LastModifiedMaster;                                         // last updated time
                Observers = new HashSet<IReplicationObserver>();                                    // all involved in this event
                // Push takes every member after the first; pull takes only the first. With members
                // [A, B, C], push gives [B, C] and pull gives [A].
                AddressList = ML.Members.Skip(Push ? 1 : 0).Take(Push ? Int32.MaxValue : 1).ToArray(); // ALL the masters but self 
            }
            /// <summary>
            /// Returns the same instance so the call can be chained onto the constructor. The set
            /// ignores an observer it already holds.
            /// </summary>
            public ReplicationEvent WithObserver(IReplicationObserver observer)
            {
                Observers.Add(observer);
                return this;
            }
            public ReplicationEvent WithObservers(IEnumerable<IReplicationObserver> observers)
            {
                foreach (var o in observers)
                    Observers.Add(o);
                return this;
            }
        }

        protected class ReplicationCompleteEvent : EventBase                    // replication event completed.
        {
            public ReplicationEvent Trigger { get; }                            // the event.
            public System.Exception Error { get; }                              // captured error.
            /// <summary>
            /// Writes the result onto the triggering event so ReplicationComplete and the event's
            /// awaiters can read it. The result is null when error is set.
            /// </summary>
            public ReplicationCompleteEvent(ReplicationEvent trigger,
                ConsensusReplicationResult result, Exception error)
            {
                Trigger = trigger;
                Trigger.Result = result;
                Error = error;
            }
        }
        protected class ErrorEvent : EventBase           // a cached Exception captured in a Task or other critical code region.
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        #endregion State Machine Events

        #region Transact

        /// <summary>
        /// Collects the replies produced while one input message is handled. Handlers only add to
        /// Output, and Transact hands Output back to its caller after OnBeforeSend has seen each
        /// message.
        /// </summary>
        protected sealed class TransactContext : IDisposable
        {
            private readonly List<BRIVOTEC.Network.Message>
                _output;

            public BRIVOTEC.Network.Message Input { get; }
            public IContingentNodeMonitor Node { get; }
            public IEnumerable<BRIVOTEC.Network.Message> Output => _output;
            public IContingentAccessTicket Ticket { get; }
            /// <summary>
            /// Node is required, but input and ticket may be null. A null ticket leads to an
            /// anonymous authorization ticket for queries and attachments.
            /// </summary>
            public TransactContext(BRIVOTEC.Network.Message input, IContingentNodeMonitor node, 
                IContingentAccessTicket ticket)
            {
                Input = input;
                Ticket = ticket;
                Node = node ?? throw new ArgumentNullException(nameof(node));
                _output = new List<BRIVOTEC.Network.Message>();
            }
            public void Dispose()
            {                                                                                   // no known resource
            }
            public void Send(BRIVOTEC.Network.Message message)
            {
                _output.Add(message);
            }
            /// <summary>
            /// AddRange enumerates the whole sequence at once, so a lazy sequence runs here.
            /// RecoveryInitiate relies on this to carry out its per-node side effects.
            /// </summary>
            public void Send(IEnumerable<BRIVOTEC.Network.Message> messages)
            {
                _output.AddRange(messages);
            }
        }

        #endregion Transaction
    }
}
