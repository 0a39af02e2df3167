namespace BRIVOTEC.Components;

using System.IO;
using System.Threading.Tasks;

using Common;
using BRIVOTEC.Network;

/// <summary>
/// Client counterpart of <see cref="AuthenticatedService" />: finds its service by name through
/// the resolver and sends its requests there.
/// </summary>
/// <seealso cref="UserNetworkNode" />
public abstract class AuthenticatedClient : UserNetworkNode, INetworkClientNode
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticatedClient" /> class.
    /// </summary>
    /// <param name="adapter">The adapter.</param>
    /// <param name="address">The address.</param>
    public AuthenticatedClient(
        INetworkAdapter adapter,
        NetworkAddress? address = null)
        : base(adapter, address)
    {
        Tag = ObjectNumberFactory.GetNextID().ToString();
    }

    /// <summary>
    /// Name of the service the client connects to.
    /// </summary>
    public string ServiceName { get; set; }

    /// <summary>
    /// True once the service address has been resolved.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Gets flag indicating whether connect steps should be logged.
    /// </summary>
    protected virtual bool ShowConnect => false;

    /// <summary>
    /// Resolves <see cref="ServiceName" /> and uses the endpoint found as the recipient of later
    /// requests. A connected client connects again only when forced.
    /// </summary>
    public async Task Connect(bool force)
    {
        if (IsConnected && !force)
            return;

        IsConnected = false;
        Trace(ShowConnect, LogSeverity.network, $"M5166-14: connecting to service {ServiceName.Quote()} ...");

        await ServiceLookupAsync(ServiceName);

        IsConnected = true;
        Trace(ShowConnect, LogSeverity.network, $"M5166-15: service {ServiceName.Quote()} at {ServiceAddress}.");
    }

    /// <inheritdoc />
    Task<Stream> INetworkClientNode.TransactStream(Stream input, byte[] accesstoken)
    {
        return TransactStream(input, authdata: accesstoken);
    }
}
