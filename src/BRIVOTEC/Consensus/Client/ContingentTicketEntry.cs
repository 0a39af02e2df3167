/*
 * Holds one user's certificate-bound access ticket for a contingent and fetches it lazily the
 * first time Ticket is read. The fetch waits for the parent's client node and runs an
 * authentication operation under a security context built from the certificate. It then reports
 * the received ticket to the security monitor and returns it. Because the task sits in a Lazy,
 * every caller shares one request and its outcome, including a fault.
 */
using Common;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Consensus.Client;

internal class ContingentTicketEntry
{
	private readonly Lazy<Task<IContingentAccessTicket>> _ticket;

	public X509Certificate2 ClientCertificate { get; }

	public CubeContingentEntry Parent { get; }

	public Task<IContingentAccessTicket> Ticket => _ticket.Value;

	public string UserName { get; }

	public ContingentTicketEntry(CubeContingentEntry parent, X509Certificate2 cert, string username)
	{
		Parent = parent;
		ClientCertificate = cert;
		UserName = username;
		// Only the factory is stored here, so no network work happens until Ticket is first read.
		_ticket = new Lazy<Task<IContingentAccessTicket>>(ValidateTicket);
	}

	public override string ToString()
	{
		return "CTE(" + UserName + ")";
	}

	/// <summary>
	/// Logs only when the condition is true, with this entry's ToString left-aligned in a
	/// 30-character column ahead of the message.
	/// </summary>
	protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
	{
		if (condition)
		{
			Log.Create(severity)
				.WithHeader("[{0,-30}] {1}", this, message)
				.WithData(data)
				.Submit();
		}
	}

	private async Task<IContingentAccessTicket> ValidateTicket()
	{
		var security = new ClientSecurityContext(ClientCertificate);

		// ************************************************************
		// ticket request
		// ************************************************************

		var contingentnode = await Parent.ClientNode;
		using var authenticate = new AuthOperation(security);
		await contingentnode.Execute(authenticate);

		// TicketReceived is read only after Execute has completed on the node.
		var result = authenticate.TicketReceived;

		CUBESecurityMonitor.Report(BRIVOTEC.Security.Data.SecurityEventCode.AccessTicketReceive, result, this);

		return result;
	}

}
