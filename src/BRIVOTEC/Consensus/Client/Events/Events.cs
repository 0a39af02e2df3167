/*
 * Argument holders for asynchronous ticket and access-token requests, each carrying the caller's
 * security context, a completion callback that takes the result or an exception, and an IsPending
 * flag.
 */
using System;

using BRIVOTEC.Network;
using BRIVOTEC.Security;

namespace BRIVOTEC.Consensus.Client.Events
    {
    public class ContingentTicketEventArgs : EventArgs
        {
        public String ContingentName;
        public IClientSecurityContext Security;
        public IContingentAccessTicket Ticket;
        public Action<IContingentAccessTicket, Exception> CompletionCallback;
        public Boolean IsPending;
        }
    public class AccessTokenEventArgs : EventArgs
        {
        public IClientSecurityContext Security;
        public Action<Byte[], Exception> CompletionCallback;
        public Boolean IsPending;
        public IContingentAccessTicket Ticket { get; }
        public NetworkAddress Address { get; }
        public Byte[] Token { get; set; }

        /// <summary>
        /// Only code in this assembly builds these; Token is left unset here and has a public
        /// setter for the result.
        /// </summary>
        internal AccessTokenEventArgs(IClientSecurityContext security, IContingentAccessTicket ticket, NetworkAddress address)
            {
            this.Address = address;
            this.Security = security;
            this.Ticket = ticket;
            }
        }
    }
