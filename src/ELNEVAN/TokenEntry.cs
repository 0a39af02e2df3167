/*
 * Obtains and caches an access token for one ticket and node address by running an authentication
 * operation on the parent entry's client node. The token task is created on the first read of
 * Token and reused afterwards, so a failure stays cached as a faulted task; CurrentToken reports a
 * finished token without starting or awaiting the request.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Network;
using BRIVOTEC.Security;

namespace ELNEVAN
{
    #region TokenEntry
    internal class TokenEntry
    {
        #region private ‑ fields
        
        #endregion
        #region public ‑ fields
        
        public NetworkAddress Address { get; }
        
        #endregion
        #region protected ‑ properties
        
        protected X509Certificate2 ClientCertificate => Ticket.ClientCertificate;
        
        #endregion
        #region public ‑ properties
        
        public IContingentAccessTicket Ticket { get; }
        
        public Task<byte[]> Token => _token.Value;
        
        public byte[]? CurrentToken
        {
            get
            {
                // Checking IsValueCreated first keeps this getter from starting the request; null
                // means not requested, still running or faulted.
                if ((!_token.IsValueCreated) || (!_token.Value.IsCompleted) || _token.Value.IsFaulted)
                {
                    return null;
                }
                return _token.Value.Result;
            }
        }
        #endregion

        private readonly Lazy<Task<byte[]>> _token;
        
        
        #region public ‑ constructors
        
        public TokenEntry(ELNEVANContingentEntry parent, IContingentAccessTicket ticket, NetworkAddress address)
        {
            Ticket = ticket;
            Address = address;
            Parent = parent;
            _token = new Lazy<Task<byte[]>>(() => ValidateToken());
        }
        
        #endregion
        #region private ‑ methods
        
        private async Task<byte[]> ValidateToken()
        {
            // The certificate comes from the ticket, so the ticket must carry one.
            var context = new ClientSecurityContext(ClientCertificate);
            var authenticate = new AuthOperation(context);
            authenticate.TicketExisting = Ticket;
            authenticate.Destination = Address;
            await (await Parent.ClientNode).Execute(authenticate);
            // Returns only the access token part of the received token.
            return authenticate.TokenReceived.AccessToken;
        }
        #endregion
        protected ELNEVANContingentEntry Parent { get; }
    }
    #endregion
}
