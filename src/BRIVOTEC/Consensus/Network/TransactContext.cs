/*
 * Holds one input message for a transaction and collects the messages to be sent in reply. It also
 * resolves the sender's node guard from the parent lazily. Send calls only append to an in-memory
 * list, which callers read back through Output. Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using BRIVOTEC.Contingent;

namespace BRIVOTEC.Consensus.Network
{
    public sealed class TransactContext : IDisposable
    {
        private readonly List<Message> _output;
        private readonly Lazy<IContingentNodeMonitor> _cmnode;

        public Message Input { get; }
        public IContingentNodeMonitor Node => _cmnode.Value;
        public IEnumerable<Message> Output => _output;

        public ConsensusNode Parent { get; }
        public IContingentAccessTicket Ticket { get; }

        public TransactContext(ConsensusNode parent,Message input,
            IContingentAccessTicket ticket)
        {
            Parent = parent;
            // A null input is rejected here because the guard lookup later reads Input.Sender.
            Input = input ?? throw new ArgumentNullException(nameof(input));
            Ticket = ticket;
            _output = new List<Message>();
            // The guard lookup is deferred until Node is first read, then cached by Lazy for later
            // reads.
            _cmnode = new Lazy<IContingentNodeMonitor>(ValidateGuard);
        }

        private IContingentNodeMonitor ValidateGuard() =>
            Parent.GetNodeGuard(Input.Sender, GuardDisposition.Unspecified);

        public void Dispose() { }
        public void Send(Message message) => _output.Add(message);
        public void Send(IEnumerable<Message> messages) => _output.AddRange(messages);
    }
}
