/*
 * Serves repository requests that arrive as relay messages. Each request gets a call context whose
 * authorization ticket comes from a stored access token, from the relay session, or from an
 * anonymous fallback, and its deserialized query is then answered by type. AUTH requests drive a
 * per-sender P4759 exchange with the repository certificate, and a concluded exchange registers an
 * access token mapped to the client's ticket, which later requests present in their setup. The
 * protocol and token tables are shared across requests and guarded by locks on themselves.
 * Failures go back to the sender as an error indication.
 */
using BRIVOTEC.Components;
using BRIVOTEC.Components.Security;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.P4759;

using Communication.Server.HTTP.Data;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Network.Relay;
using DRATAVEL.Serialization;
using DRATAVEL.Security;

using Common;

using global::Security.Context;

using Serialization.S4450;

using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using IAuthenticationProtocolHost = BRIVOTEC.Security.IAuthenticationProtocolHost;

namespace DRATAVEL.Network;

class CUBERepositoryServiceNode
	: AuthenticatedService, IAuthenticationProtocolHost, ICertificateKeyMap
{
	/// <summary>
	/// Every request and response body here is read and written through the same shared serializer
	/// instance.
	/// </summary>
	private ICUBEBinarySerializer Serializer { get { return SELRARIASerializer.Instance; } }

	// P4759 exchanges of the clients' AUTH requests, keyed by sender and session.
	private readonly Dictionary<string, P4759AuthServer> _protocols = new();

	// Tickets of the authenticated clients, keyed by the access token their requests carry.
	private readonly Dictionary<byte[], IAuthorizationTicket> _tokens = new(new ByteArrayComparer());

	/// <summary>
	/// Holds each host certificate inserted when an exchange starts, and the ICertificateKeyMap
	/// members read and insert through it.
	/// </summary>
	private readonly X509CertificateKeyMap _certmap = new();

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

			// The return value tells the caller whether the error indication could be delivered.
			return this.SendErrorIndication(request, e);
		}
	}

	private bool ProcessAPIRequest(IFunctionCallContext fcc, RelayMessage request, RelayMessage response)
	{
		var done = false;
		var query = this.Serializer.DeserializeFromStream<Object>(request.Body);

		Trace(true, LogSeverity.highlight, $"M5123-09: ====> [{query}] ...");

		// PUT content follows its header in the request body; GET content follows the answer's.
		if (query is PutRequest content) content.Content = request.Body;

		// Authentication requests are answered here, and every other query goes to the dispatcher
		// with the call context. The PUT task is awaited synchronously, so its exceptions surface
		// unwrapped to the catch in OnRelayRequestReceived.
		var answer = query switch {
			AuthenticationRequest auth => this.Authenticate(request, auth),
			PutRequest put => CUBERequestDispatcher.DispatchPut(fcc, put).GetAwaiter().GetResult(),
			GetRequest get => CUBERequestDispatcher.DispatchGet(fcc, get),
			_ => CUBERequestDispatcher.Dispatch(fcc, query),
		};

		Trace(true, LogSeverity.pimp, $"M5123-09: <==== [{answer}] ...");

		this.Send(response);

		// The answer header is written first, and for a GET the content stream is appended after
		// it.
		this.Serializer.SerializeToStream(response.Body, answer);

		if (answer is GetResponse got)
		{
			// Disposing the content here releases its stream once it has been copied into the
			// response.
			using (got.Content) got.Content.CopyTo(response.Body);
		}

		response.Body.Flush();

		return done;
	}

	private IFunctionCallContext EstablishCallContext(RelayMessage request)
	{
		Trace(true, "R5123-15: @EstablishCallContext!");

		var session = this.SAM.AcquireSession(request.Recipient, request.Sender, true);
		IAuthorizationTicket ticket = null;

		// A stored access token takes precedence over the relay session, and the lock is needed
		// because Register adds to the same table.
		if (request.Setup?.AccessToken is { } token)
		{
			// If Register stored a null ticket for this token, the lookup yields null and the
			// session path below is used instead.
			lock (this._tokens) this._tokens.TryGetValue(token, out ticket);
		}

		if (ticket != null)
		{
			Trace(true, $"R5123-15: access token -> [{ticket.UserName}]");
		}
		else if (session != null)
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

	/// <summary>
	/// Runs one step of the client's P4759 exchange with the repository certificate; the exchange
	/// ends (and is dropped) when it completes or fails.
	/// </summary>
	private AuthenticationResponse Authenticate(RelayMessage request, AuthenticationRequest auth)
	{
		var key = this.DeriveSessionIdentifier(request, false);
		// Starts true so that an exchange whose Transact call throws is removed in the finally
		// block rather than left in the table.
		var done = true;
		P4759AuthServer protocol;

		lock (this._protocols)
		{
			if (!this._protocols.TryGetValue(key, out protocol))
			{
				// A new exchange fetches the host certificate and records it in the key map, so
				// later lookups by key identifier can find it.
				var hostcert = this.Server.Dispatcher.Security.GetX509Certificate2(false);
				this._certmap.Insert(hostcert);
				this._protocols.Add(key, protocol = new P4759AuthServer(this, hostcert));
			}
		}

		try
		{
			var response = new AuthenticationResponse() { Data = protocol.Transact(auth.Data) };
			done = protocol.IsCompleted;
			return response;
		}
		finally
		{
			if (done)
			{
				lock (this._protocols) this._protocols.Remove(key);
			}
		}
	}

	/// <summary>
	/// Concludes an exchange: the client certificate gets the ticket the HTTPS server gives it,
	/// held under a new access token.
	/// </summary>
	AccessTokenInfo IAuthenticationProtocolHost.Register(IContingentAccessTicket ticket, AccessTokenInfo token, int options)
	{
		// The ticket stored for the new token is the security context that certificate validation
		// returns, cast to a ticket.
		var v = this.Server.Dispatcher.Server.CCM.ValidateCertificate(new CertificateValidationParameters() { Certificate = ticket.ClientCertificate });

		// The token passed in is replaced by a fresh one created from the ticket, and
		// Dictionary.Add throws if that token is already present.
		token = AccessTokenFactory.CreateAccessToken(ticket);

		lock (this._tokens) this._tokens.Add(token.AccessToken, v.SecurityContext as IAuthorizationTicket);

		return token;
	}

	bool IAuthenticationProtocolHost.Validate(X509Certificate2 cert, string purpose) => true;

	X509Certificate2 ICertificateKeyMap.Lookup(string keyid) => this._certmap.Lookup(keyid);

	bool ICertificateKeyMap.Insert(X509Certificate2 cert) => this._certmap.Insert(cert);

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

		// Example: an authenticated session without a certificate gives IsAuthenticated false and
		// the user name anonymous.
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
		// Any failure while building or sending the indication is logged and reported as false
		// instead of thrown.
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
