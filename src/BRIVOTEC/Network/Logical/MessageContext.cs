/*
 * Tracks one message through a step-wise state machine: each call to Run reads the current state,
 * performs at most one processing step, advances the state and returns an action telling the
 * caller what to do next. The normal path runs Initial, Register, Routing, Authentication
 * (sometimes skipped), Dispatch, then optionally WaitMessage or TranslateIncoming, then Convey,
 * ending at a local node or at a route handed a connector. Callers move the waiting states along
 * with AssignRecipient, SetRecipientPending, SetMessageReady and AssignConnector, which throw
 * InvalidOperationException outside their expected states. Route, Session and Message carry
 * results from one step to the next, so Routing must precede Authenticate and Dispatch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Statistics;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Security;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Logical.Processing;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Network.Physical;

namespace BRIVOTEC.Network.Logical
{
	internal class MessageContext : IMessageContext, IDisposable
	{
		#region implementation

		/// <summary>
		/// Written only through SetState; State exposes it read-only.
		/// </summary>
		private MPState _state;
		private bool ShowWarnings
		{
			get
			{
				return ClassTrace.IsTraceEnabled(typeof(NetworkAdapterWarningsTraceFlag));
			}
		}
		public override string ToString()
		{
			// For context 7 holding a request in Routing state this yields
			// "MP:0007:Q:<message>:Routing"; the id is zero-padded to four digits.
			return "MP:" + _id.ToString("D4") + ":" + (Message.IsRequest ? "Q" : "R") + ":" + Message?.ToString() + ":" + State.ToString();
		}
		
		private int _id;
		/// <summary>
		/// Shared by all instances and bumped with Interlocked in the constructor, so concurrently
		/// created contexts get distinct ids starting at 1.
		/// </summary>
		private static int _seed;

		private void Trace(bool condition, string message)
		{
			Trace(condition, LogSeverity.debug, message);
		}

		/// <summary>
		/// Nothing is logged unless condition is true; the header left-aligns "MessageContext(id)"
		/// in a 30-character column.
		/// </summary>
		private void Trace(
			bool condition,
			LogSeverity severity,
			string message,
			params object[] data)
		{
			if (condition)
			{
				Log
					.Create(severity)
					.WithHeader("[{0,-30}] {1}", "MessageContext(" + _id.ToString() + ")", message)
					.WithData(data)
					.Submit();
			}
		}

		private void Warning(bool condition, string message, params object[] data)
		{
			Trace(condition, LogSeverity.warning, message, data);
		}
		
		/// <summary>
		/// Assigns only on an actual change, so setting the current state again is a no-op.
		/// </summary>
		private void SetState(MPState snew, string tag = null)
		{
			if (_state != snew)
			{
				_state = snew;
			}
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// The event key names the final state, e.g. "CUBE.Network.Message.Context.Completed", and
		/// must be added before the performance event is disposed.
		/// </summary>
		public void Dispose()
		{
			Performance.AddEventKey("CUBE.Network.Message.Context." + State.ToString());
			Performance.Dispose();
			GC.SuppressFinalize(this);
		}

		#endregion

		#region [internal] Runtime

		/// <summary>
		/// States with no case (Failed, WaitMessage, Execute, Deliver) return Discard. After
		/// Initial returns Register, the next Run goes to Routing unless SetRecipientPending moved
		/// the context to RecipientWait in between; Run then keeps returning RecipientWait until
		/// AssignRecipient moves it on.
		/// </summary>
		public MPAction Run()
		{
			MPAction xaction = MPAction.Discard;

			switch(State)
			{
				case MPState.Initial:
				{
					SetState(MPState.Register);
					xaction = MPAction.Register;
					break;
				}
				case MPState.Register:
				{
					SetState(MPState.Routing, "@Run");
					xaction = MPAction.Continue;
					break;
				}
				case MPState.RecipientWait:
				{
					xaction = MPAction.RecipientWait;
					break;
				}
				case MPState.Routing:
				{
					xaction = Routing();
					break;
				}
				case MPState.Authentication:
				{
					xaction = Authenticate();
					break;
				}
				case MPState.Dispatch:
				{
					xaction = Dispatch();
					break;
				}
				case MPState.TranslateIncoming:
				{
					xaction = TranslateIncoming();
					break;
				}
				case MPState.Convey:
				{
					xaction = Convey();
					break;
				}
				case MPState.Connector:
				{
					xaction = MPAction.SendToConnector;
					break;
				}
				case MPState.Completed:
				{
					xaction = MPAction.Close;
					break;
				}
			}

			return xaction;
		}

		#region "parts"

		public void AssignSender(ILogicalDestination sender)
		{
			Sender = sender;
		}

		/// <summary>
		/// In Register only the recipient is stored and the next Run advances to Routing; in
		/// RecipientWait this call itself advances to Routing.
		/// </summary>
		public void AssignRecipient(ILogicalDestination recipient)
		{
			switch(State)
			{
				case MPState.Register:
				{
				Recipient = recipient;
					break;
				}
				case MPState.RecipientWait:
				{
					Recipient = recipient;
					SetState(MPState.Routing, "@AssignRecipient");
					break;
				}
				default:
				{
					throw new InvalidOperationException();
				}
			}
		}

		public void SetRecipientPending()
		{
			if (State == MPState.Register)
			{
				SetState(MPState.RecipientWait);
			}
			else
			{
				throw new InvalidOperationException();
			}
		}
		
		/// <summary>
		/// The first failure wins: later calls leave Error, FailedInState and ServiceStatus
		/// untouched. A status of Successful means "derive it": a NetworkAccessException gives
		/// AccessDenied, any other error RequestFailed; any other explicit status is kept.
		/// </summary>
		public void SetFailed(Exception error, ServiceStatusCode status = ServiceStatusCode.Successful)
		{
			if (State != MPState.Failed)
			{
				Error = error;
				FailedInState = State;
				ServiceStatus = status == ServiceStatusCode.Successful
					? error is NetworkAccessException
						? ServiceStatusCode.AccessDenied
						: ServiceStatusCode.RequestFailed
					: status;
				SetState(MPState.Failed);
				
				Warning(
					ShowWarnings,
					"W4051-07: CUBE.NET message context [" + this + "] failed [" + Error?.GetType()?.Name + "]: " + Error?.Message,
					Error);
			}
		}

		/// <summary>
		/// Never overrides Failed, so a failed context stays failed.
		/// </summary>
		public void SetCompleted()
		{
			if (State != MPState.Failed)
			{
				SetState(MPState.Completed);
			}
		}

		/// <summary>
		/// Valid only in WaitMessage with a RelayMessage the current route does not want relayed;
		/// every other case throws.
		/// </summary>
		public void SetMessageReady()
		{
			if (State == MPState.WaitMessage)
			{
				var rmsg = Message as RelayMessage;
				
				if (rmsg != null)
				{
					if (!GetWantRelay(rmsg))
					{
						SetState(MPState.TranslateIncoming);
						return;
					}
				}
			}

			throw new InvalidOperationException("E4045-06: unable to set message ready.");
		}

		/// <summary>
		/// The session is cached, so later calls reuse it. For a request arriving from a remote
		/// peer: require and IsFromRemote are true, so server is true, origin is Message.Sender,
		/// destination Message.Recipient and result equals IsAuthentication. For a locally sent
		/// response: require and IsFromRemote are false, so server is true and origin is
		/// Message.Recipient.
		/// </summary>
		private void AuthenticationSessionAcquire()
		{
			if (Session == null)
			{
				IAuthenticationManager authmgr;
				Adapter.GetService(out authmgr);

				var require = Message.IsRequest;
				var server = (require && IsFromRemote) || (!require && !IsFromRemote); // Seen from request sender
				var origin = require ? Message.Sender : Message.Recipient;
				var destination = require ? Message.Recipient : Message.Sender;
				var result = require && (IsAuthentication || !IsFromRemote);
				var session = authmgr.AcquireSession(origin, destination, result, server);

				if (session == null)
				{
					throw new ApplicationException("E5196-12: authentication session not found.");
				}

				Session = session;
			}
		}

		/// <summary>
		/// Needs Session to be set, which happens when Authenticate returns MPAction.Authenticate.
		/// </summary>
		public async Task AuthenticationWait()
		{
			await Session.EnqueueWaiter();
		}

		/// <summary>
		/// Transmission status messages and local or relay transmissions skip authentication
		/// entirely. When the session is not yet authenticated the method returns Authenticate
		/// without changing state, so the next Run re-enters here after the caller waits.
		/// Authentication messages themselves are neither validated nor stamped.
		/// </summary>
		private MPAction Authenticate()
		{
			var xaction = MPAction.Continue;

			if (!(Message is TransmissionStatusMessage)
				&& MessageClass.GetMessageType(Message).Kind != MessageKind.TransmissionStatus
				&& !IsLocalTransmission
				&& !IsRelayTransmission)
			{
				AuthenticationSessionAcquire();

				if (!IsAuthentication)
				{
					if (!Session.IsAuthenticated)
					{
						return MPAction.Authenticate;
					}

					// A message from a remote peer, or one with authentication data, was received
					// and must be validated (missing data fails it); otherwise it is being sent and
					// needs data attached.
					if (IsFromRemote || Message.AuthenticationData != null)
					{
						// receive
						AuthenticationDataFomatter.ValidateMessageAuthenticationData(
							Session,
							Message);
					}
					else
					{
						// send
						Message.AuthenticationData =
							AuthenticationDataFomatter.CreateMessageAuthenticationData(
								Session,
								Message);
					}
				}
			}
			
			SetState(MPState.Dispatch);

			return xaction;
		}

		/// <summary>
		/// Only accepted in Deliver, which Convey sets for non-local routes.
		/// </summary>
		public void AssignConnector(IConnector connector)
		{
			if (State == MPState.Deliver)
			{
				Connector = connector;
				
				SetState(MPState.Connector);
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// A metric of 0 marks a local route: an authentication message addressed locally is
		/// redirected to the local address's route and goes straight to Dispatch, skipping
		/// Authentication. With no best route the state stays Routing and RouteWait is returned, so
		/// the caller retries later.
		/// </summary>
		private MPAction Routing()
		{
			MPAction xaction;
			var bestroute = Recipient.BestRoute;

			if (bestroute != null)
			{
				if (bestroute.Metric == 0 && IsAuthentication)
				{
					var pservice = Adapter.NRT.GetEntry(Adapter.LocalAddress, false);
					var routderived = pservice?.BestRoute;

					if (routderived == null)
					{
						throw new ApplicationException("E5192-06: failed to acquire local service-dispatcher route for authentication.");
					}
					
					Route = routderived;
					
					SetState(MPState.Dispatch);
				}
				else
				{
					Route = bestroute;
					
					SetState(MPState.Authentication);
				}
				
				xaction = MPAction.Continue;
			}
			else
			{
				Trace(
					true,
					LogSeverity.warning,
					"W5097-09: @Routing wait for " + Recipient.DestinationAddress + " [" + Recipient + "] ...");
				xaction = MPAction.RouteWait;
			}

			return xaction;
			
		}

		/// <summary>
		/// Outgoing messages are serialized and conveyed. Incoming typed relay messages that the
		/// route does not want relayed are translated when the body is complete, or parked in
		/// WaitMessage until SetMessageReady; all other incoming messages are conveyed unchanged.
		/// </summary>
		private MPAction Dispatch()
		{
			MPAction xaction;

			if (!IsToRemote)
			{
				// Incoming request message where:
				var rmsg = Message as RelayMessage;
				
				if (rmsg != null)
				{
					// Serializer must say yes, makes no sense to handle
					// incomplete requests where the definition is
					// unavailable to aid deserialization.
					
					if (!GetWantRelay(rmsg) && rmsg.IsTyped)
					{
						// XBody type is complete and serializer is interested
						// in deserialized message semantics.
						
						if (rmsg.IsBodyComplete)
						{
							SetState(MPState.TranslateIncoming);
							
							xaction = MPAction.Continue;
						}
						else
						{
							SetState(MPState.WaitMessage);
							
							xaction = MPAction.MessageWait;
						}
						
					}
					else
					{
						SetState(MPState.Convey);
							
						xaction = MPAction.Continue;
					}
				}
				else
				{
					SetState(MPState.Convey);
							
					xaction = MPAction.Continue;
				}
			}
			else
			{
				// Outgoing message where:
				Message = MessageSerialization.SerializeMessage(Message);
				
				SetState(MPState.Convey);
						
				xaction = MPAction.Continue;
			}

			return xaction;
		}

		/// <summary>
		/// A body that can no longer be written is treated as complete. It is deserialized only if
		/// the type id is non-zero and registered in MessageTypeRegistry; otherwise the
		/// RelayMessage is conveyed as is. A writable body throws.
		/// </summary>
		private MPAction TranslateIncoming()
		{
			var rmessage = Message as RelayMessage;
			if (rmessage != null)
			{
				var xbody = rmessage.Body;
				if (!xbody.CanWrite) // means it IS COMPLETE
				{
					var typeid = rmessage.Type.TypeID;
					
					if (typeid != 0 && MessageTypeRegistry.Instance.Lookup(typeid) != null) // if semantic deserialization is possible
					{
						Message = MessageSerialization.DeserializeMessage(rmessage);
					}
				}
				else
				{
					throw new InvalidOperationException("E4036-12: expected complete message.");
				}
			}

			SetState(MPState.Convey);
			
			return MPAction.Continue;
		}

		/// <summary>
		/// A local route moves to Execute and hands the message to the route's node; any other
		/// route moves to Deliver and waits for AssignConnector.
		/// </summary>
		private MPAction Convey()
		{
			MPAction xaction;
			var route = Route as ILocalRoute;

			if (route != null)
			{
				// Deliver locally
				
				Node = route.Node;

				SetState(MPState.Execute);
				
				xaction = MPAction.MessageToNode;
			}
			else
			{
				SetState(MPState.Deliver);
				
				xaction = MPAction.MessageToRoute;

			}

			return xaction;
		}

		/// <summary>
		/// Defaults to true when Route is null or does not implement ILogicalRouteOptions, so such
		/// messages are always relayed without translation.
		/// </summary>
		public bool GetWantRelay(Message message)
		{
			return (Route as ILogicalRouteOptions)?.WantRelay(message) ?? true;
		}

		#endregion
		
		#endregion
		
		#region properties
		
		public NetworkAdapter Adapter { get; }

		public IConnector Connector { get; private set; }

		public Exception Error { get; private set; }
		
		public MPState FailedInState { get; private set; }
		
		public bool IsFromRemote
		{
			get
			{
				return Origin != null;
			}
		}
		
		public bool IsToRemote
		{
			get
			{
				// With no route the metric is null, which compares unequal to 0, so this reports
				// true.
				var metric = Route?.Metric;
				return 0 != metric;
			}
		}
		
		public bool IsAuthentication
		{
			get
			{
				return MessageClass.GetMessageType(Message).Kind == MessageKind.AuthenticationMessage;
			}
		}
		
		/// <summary>
		/// Did neither arrive from nor depart to a remote network.
		/// </summary>
		public bool IsLocalTransmission
		{
			get
			{
				return !IsFromRemote && !IsToRemote;
			}
		}
		
		/// <summary>
		/// Did arrive from and depart to a remote network.
		/// </summary>
		public bool IsRelayTransmission
		{
			get
			{
				return IsFromRemote && IsToRemote;
			}
		}

		public Message Message { get; set; }

		private ushort MessageTypeID
		{
			get
			{
				var body = Message as RelayMessage;
				return body?.Type?.TypeID ?? default(ushort);
			}
		}

		public INetworkNode Node { get; private set; }

		public NetworkAddress Origin
		{
			get
			{
				// Non-null only when Source is an IConnector; this is what makes IsFromRemote
				// true.
				return (Source as IConnector)?.RemoteAddress;
			}
		}

		public PerformanceEvent Performance { get; }

		public double RouteWaitTimeout
		{
			get
			{
				// 0.500 while still in Register, 3.000 in every other state.
				return _state == MPState.Register ? 0.500d : 3.000d;
			}
		}

		public IAuthenticationSession Session { get; private set; }

		public object Source { get; }
		
		public MPState State
		{
			get
			{
				return _state;
			}
		}

		public DateTime Timestamp { get; }
		
		public ILogicalDestination Recipient { get; private set; }

		public NetworkAddress RecipientAddress
		{
			get
			{
				return Message.Recipient;
			}
		}
		
		public ILogicalRoute Route { get; private set; }
		
		public ILogicalDestination Sender { get; private set; }
		
		public ServiceStatusCode ServiceStatus { get; private set; }

		#endregion
		
		#region construction
		
		/// <summary>
		/// Adapter and message are required; source may be null, which makes the context count as
		/// not from remote.
		/// </summary>
		public MessageContext(NetworkAdapter adapter, Message message, object source)
		{
			Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
			Message = message ?? throw new ArgumentNullException(nameof(message));
			Performance = new PerformanceEvent("CUBE.Network.Message.Context");
			Timestamp = TimestampFactory.GetNextTimestamp();
			Source = source;
			
			_id = Interlocked.Increment(ref _seed);
		}

		#endregion
	}
}
