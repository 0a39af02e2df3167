/*
 * Lazily obtains an access token for one ticket at one network address. The first read of Token
 * waits for the parent's client node and runs an authentication operation that presents the
 * existing ticket to that destination. It logs the request and the reply, and returns the token
 * bytes. CurrentToken lets callers look for a finished token without awaiting.
 */
using Common;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Consensus.Client;

internal class ContingentTokenEntry
{
	private readonly Lazy<Task<byte[]?>> _token;

	public NetworkAddress Address { get; }

	/// <summary>
	/// The certificate is taken from the ticket rather than stored separately, so it always matches
	/// the ticket being presented.
	/// </summary>
	protected X509Certificate2 ClientCertificate => Ticket.ClientCertificate;

	protected CubeContingentEntry Parent { get; }

	public IContingentAccessTicket Ticket { get; }

	public Task<byte[]?> Token => _token.Value;

	/// <summary>
	/// Returns the token only if the request was already started, has completed and did not fault,
	/// and null otherwise. It does not start the request itself, and a null result can also mean
	/// the reply carried no token.
	/// </summary>
	public byte[]? CurrentToken => _token.IsValueCreated && _token.Value.IsCompleted && !_token.Value.IsFaulted ? _token.Value.Result! : null;

	public ContingentTokenEntry(CubeContingentEntry parent, IContingentAccessTicket ticket, NetworkAddress address)
	{
		Ticket = ticket;
		Address = address;
		Parent = parent;
		_token = new Lazy<Task<byte[]?>>(ValidateToken);
	}
	private async Task<byte[]?> ValidateToken()
	{
		var contingentnode = await Parent.ClientNode;
		var security = new ClientSecurityContext(ClientCertificate);
		using var authenticate = new AuthOperation(security)
		{
			TicketExisting = Ticket,
			Destination = Address,
		};

		Log.Create(LogSeverity.debug)
			.WithHeader("R5235-16: request access-token from " + Address.ToPrintableString() + " ...")
			.WithFormattedData(Ticket)
			.Submit();

		await contingentnode.Execute(authenticate);

		Log.Create(LogSeverity.debug)
			.WithHeader("R5235-16: received access token from " + Address.ToPrintableString() + ".")
			.WithFormattedData(authenticate.TokenReceived)
			.Submit();

		return authenticate.TokenReceived.AccessToken;
	}
}
