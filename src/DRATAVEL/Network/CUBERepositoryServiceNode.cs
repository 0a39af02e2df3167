using BRIVOTEC.Components;
using BRIVOTEC.Components.Security;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Network.Relay;
using DRATAVEL.Serialization;
using DRATAVEL.Security;

using Common;

using Serialization.S4450;

using System;

namespace DRATAVEL.Network;

class CUBERepositoryServiceNode
	: AuthenticatedService
{
	private ICUBEBinarySerializer Serializer { get { return SELRARIASerializer.Instance; } }

	private CUBE5122Server Server { get; }

	public CUBERepositoryServiceNode(CUBE5122Server server,
		INetworkAdapter adapter)
		: base(adapter, null)
	{
		this.Server = server;
	}

	protected override bool OnRelayRequestReceived(RelayMessage request)
	{
		try
		{
			var fcc = this.EstablishCallContext(request);

			var response = RelayMessage.CreateResponse(request);
			response.Timestamp = UniqueTimeSource.GetUniqueTime();

			return this.ProcessAPIRequest(fcc, request, response);
		}
		catch (Exception e)
		{
			Warning(true, $"W5123-10: CUBE request processing error: {e.Message}", e);

			return this.SendErrorIndication(request, e);
		}
	}

	private bool ProcessAPIRequest(IFunctionCallContext fcc, RelayMessage request, RelayMessage response)
	{
		var done = false;
		var query = this.Serializer.DeserializeFromStream<Object>(request.Body);

		Trace(true, LogSeverity.highlight, $"M5123-09: ====> [{query}] ...");

		var answer = CUBERequestDispatcher.Dispatch(fcc, query);

		Trace(true, LogSeverity.pimp, $"M5123-09: <==== [{answer}] ...");

		this.Send(response);

		this.Serializer.SerializeToStream(response.Body, answer);
		response.Body.Flush();

		return done;
	}

	private IFunctionCallContext EstablishCallContext(RelayMessage request)
	{
		Trace(true, "R5123-15: @EstablishCallContext!");

		var session = this.SAM.AcquireSession(request.Recipient, request.Sender, true);
		IAuthorizationTicket ticket;

		if (session != null)
		{
			Trace(true, $"R5123-15: session [{session}]");
			
			ticket = this.CreateTicket(session);
		}
		else
		{
			Trace(true, $"R5123-15: session unavailable -> anonymous");

			ticket = this.CreateAnonymousTicket();
		}

		return new CUBE5122CallContext(this.Server.Dispatcher, ticket);
	}

	private IAuthorizationTicket CreateAnonymousTicket()
	{
		return new AuthorizationTicket()
		{
			UserName = "anonymous"
		};
	}

	private IAuthorizationTicket CreateTicket(AuthenticationSession session)
	{
		Trace(true, LogSeverity.restraint, $"R5123-16: ticket for authentication session:",
			session.ToDebugString());

		var subject = session.Certificate?.Subject;

		return new AuthorizationTicket()
		{
			IsAuthenticated = session.IsAuthenticated && subject != null,
			UserName = subject?.NetworkName ?? "anonymous",
			KeyIdentifier = subject?.PublicKey?.KeyIdentifier,
			SessionIdentifier = session.Session.SessionIdentifier?.ToBase32(),
			AuthenticationMethod = "AuthenticationSession",
			Origin = this.ToString(),
		};
	}

	private Boolean SendErrorIndication(RelayMessage request, Exception error)
	{
		try
		{
			var ei = new ErrorIndication();

			ei.ErrorMessage = error.ToSummaryString();

			var response = RelayMessage.CreateResponse(request);
			response.Timestamp = UniqueTimeSource.GetUniqueTime();

			this.Serializer.SerializeToStream(response.Body, ei);
			response.Body.Flush();

			this.Send(response);

			return true;
		}
		catch (Exception e)
		{
			Warning(true, $"W5123-11: failed to deliver error message:", e);

			return false;
		}
	}
}
