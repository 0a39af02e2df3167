/*
    Contingent Notification Mapper

    A contingent container maps anchors to local network addresses like:

        AnchorK => RegisteredAddress

    where RegisteredAddress is the remote client address, receiving
    and generating responses from contingent notification service.
*/
using System;
using System.Collections.Generic;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using DRATAVEL.Network;
using static Common.PartialTypeResolver;

namespace BRIVOTEC.Consensus
{
    /// <summary>
    /// Maps each anchor to the remote client addresses that receive its notifications through a
    /// notification manager resolved at run time.
    /// </summary>
    public class ContingentNotificationMapper
    {
        public ContingentNotificationMapper(ConsensusNode node)
        {
            Node = node;
            // Lazy, so the manager type is only resolved and created when the sink is first used.
            _notifications = new Lazy<INotificationManager>(ValidateNotifySink);
        }

        ConsensusNode Node { get; }

        private readonly Lazy<INotificationManager> _notifications;
        public INotificationManager NotifySink => _notifications.Value;

        // Mappings from anchor to a local network address set.
        Dictionary<ConsensusKey, HashSet<NetworkAddress>> _map = new Dictionary<ConsensusKey, HashSet<NetworkAddress>>();

        /// <summary>
        /// A receiver is keyed by user name and address string; the factory is handed to
        /// AcquireReceiver, and no Receiver is built here.
        /// </summary>
        public void Register(ConsensusKey anchor, NetworkAddress lna, IContingentAccessTicket ticket)
        {
            // Register single instancer, keyed by (username, address).
            NotifySink.AcquireReceiver(ticket.UserName, lna.SAddress, () => new Receiver(this, anchor, ticket, lna));
        }

        /// <summary>
        /// Passing a null factory looks up an existing receiver for the same user and address; the
        /// anchor argument plays no part in the lookup.
        /// </summary>
        public void UnRegister(ConsensusKey anchor, NetworkAddress lna, IContingentAccessTicket ticket)
        {
            // Unregister an instancer, keyed by (username, provider/instance).
            var instancer = NotifySink.AcquireReceiver(ticket.UserName, lna.SAddress, null);
            if (instancer != null)
            {
                NotifySink.CloseReceiver(instancer);
            }
        }

        /// <summary>
        /// The type is resolved by name at run time and must have a public parameterless
        /// constructor and implement INotificationManager, or the first use of NotifySink throws.
        /// </summary>
        INotificationManager ValidateNotifySink()
        {
            var type = Resolve("DRATAVEL.Network.NotificationManager", null);
            return (INotificationManager) Activator.CreateInstance(type);
        }

        // Notification receiver for a single remote address.
        class Receiver : INotificationReceiver
        {
            /// <summary>
            /// Holds the anchor it was registered for; notifications always send this anchor,
            /// whatever key bytes arrive.
            /// </summary>
            public Receiver(ContingentNotificationMapper parent, ConsensusKey anchor, IContingentAccessTicket ticket, NetworkAddress lna)
            {
                this.Parent = parent;
                this.Key = anchor;
                this.Ticket = ticket;
                this.Address = lna;
            }

            public NetworkAddress Address { get; }

            // Send a notification .
            public void ForwardNotification(byte[] anchorkey)
            {
                // Send anchor to the local managed node.
                // Ignore the anchor key bytes.

                Parent.Node.SendNotification(Address, Key);
            }

            public string Instance => Address.SAddress;
            public ConsensusKey Key { get; }
            public ContingentNotificationMapper Parent { get; }
            public IContingentAccessTicket Ticket { get; }
            public string UserName => Ticket.UserName;
        }
    }
}
