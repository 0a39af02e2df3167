namespace BRIVOTEC.Components;

using Common;
using BRIVOTEC.Components.Security;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;

/// <summary>
/// Encapsulates an authenticated service.
/// </summary>
/// <seealso cref="UserNetworkNode" />
public abstract class AuthenticatedService : UserNetworkNode
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticatedService" /> class.
    /// </summary>
    /// <param name="adapter">The adapter.</param>
    /// <param name="address">The address.</param>
    public AuthenticatedService(
        INetworkAdapter adapter,
        NetworkAddress? address = null)
        :base(adapter, address)
    {
        // Gives each instance its own tag from a running ID counter, so log lines from separate
        // services can be told apart.
        Tag = ObjectNumberFactory.GetNextID().ToString();
        
        // Runs after the base constructor, so Address reflects whatever the base set; the
        // null-conditional keeps a null address from throwing.
        Trace(ShowVerbose, $"M4075-03: using address {this.Address?.ToString()}.");
    }
    /// <summary>
    /// Gets flag indicating whether verbose log messages should be shown.
    /// </summary>
    /// <value>Returns <b>true</b> if verbose log messages should be shown; otherwise <b>false</b>.</value>
    /// <remarks>Default value is <b>false</b>.</remarks>
    protected virtual bool ShowVerbose => false;

    /// <summary>
    /// Gets the authentication sessions between this service and its peers.
    /// </summary>
    protected SessionAuthenticationManager SAM => new SessionAuthenticationManager(AuthMgr);

    
    /// <inheritdoc />
    protected override IEnumerable<Message> OnTransact(Message message)
    {
        // Only requests go through the base pipeline and can yield responses; anything else goes
        // to OnResponseReceived and yields nothing.
        if (message.IsRequest)
        {
            foreach (var response in base.OnTransact(message))
                yield return response;
        }
        else OnResponseReceived(message);
    }

    /// <inheritdoc />
    protected override bool OnRequestReceived(Message message)
    {
        var rv = false;
        // Relay requests get first chance; other message types skip straight to the base handler.
        if (message is RelayMessage relayRequest)
        {
            rv = this.OnRelayRequestReceived(relayRequest);
        }

        // The base handler runs only when no relay handler claimed the message, so a message is
        // never handled twice.
        if (rv == false)
        {
            rv = base.OnRequestReceived(message);
        }

        return rv;
    }

    /// <summary>
    /// Derives a session identifier from the contents of the specified relay request.
    /// </summary>
    /// <param name="message">The message from which the session identifier
    /// should be derived.</param>
    /// <param name="isresponse">Flag indicating whether the identifier
    /// should be derived for inbound requests (<b>false</b>) or
    /// outbound responses (<b>true</b>).</param>
    /// <returns>A string representing the unique session identifier.</returns>
    protected string DeriveSessionIdentifier(RelayMessage message, bool isresponse)
    {
        // Keys on the remote party: the sender for inbound requests, the recipient for outbound
        // responses. Both directions of one exchange therefore give the same "<base32
        // address>:<session>" string.
        return $"{(isresponse?message.Recipient:message.Sender).BAddress.ToBase32()}:{message.Session}";
    }

    /// <summary>
    /// Handles relay request messages (that is, messages that are
    /// bound for services other than the current one).
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>Returns <b>true</b> if the message was handled; otherwise <b>false</b>.</returns>
    protected virtual bool OnRelayRequestReceived(RelayMessage request)
    {
        Trace(true, LogSeverity.warning, "W5060-04: TODO: override [OnRelayRequestReceived].");
        // Default handling always answers the relay request, so the caller is not left without a
        // reply.
        var response = RelayMessage.CreateResponse(request);
                
        // Stamps the reply with a unique time value before it is sent.
        response.Timestamp = UniqueTimeSource.GetUniqueTime();
        // The body is written and flushed only after Send; moving Send after the body writes
        // changes this order.
        Send(response);
        response.Body.Write("W5060-04: not implemented.".ToUTF8());
        response.Body.Flush();
        // Reports the message as handled, so the base request handler never runs for relay
        // requests here.
        return true;
    }
}
