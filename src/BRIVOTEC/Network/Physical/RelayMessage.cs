using Common;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Network.Physical
{
	/// <summary>
	/// A RelayMessage is one that does not get routed via the CUBEnet.
	/// Instead, it goes inside a RelayStream (which is a transient Stream subclass that forms a middleware with our Peer object),
	/// under piggyback ride alongside an NetworkStatusMessage.
	/// RelayMessages are used for all stream-typed transactions, which includes data streaming and indeed any NetworkStatusMessage
	/// that has payload that's too big to fit in one CUBEnet packet.
	/// </summary>
	public class RelayMessage : Message
	{
		[ObjectDebugCompact]
		public RelayStream Body { get; }
		public MessageType Type;
		public long Session;
		public NetworkAddress Via;
		public RelaySetupData Setup;
		/// <summary>
		/// The body counts as complete once its stream no longer accepts writes.
		/// </summary>
		public bool IsBodyComplete => !Body.CanWrite;
		public bool IsTyped => Type.TypeID != 0;

		public RelayMessage(RelayStream body = null)
		{
			// A missing body gets a new empty stream, so Body is never null.
			Body = body ?? new RelayStream();
			Type = MessageType.Bare;
		}

		public RelayMessage(Message message, RelayStream body = null, MessageType type = null) : this(body)
		{
			// A null type keeps Bare from the base constructor.
			Type = type ?? Type;
			Sender = message.Sender;
			Recipient = message.Recipient;
			Timestamp = message.Timestamp;
			RequestTimestamp = message.RequestTimestamp;
			AuthenticationData = message.AuthenticationData;
			Hop = message.Hop;
		}

		/// <summary>
		/// The reply swaps endpoints and keeps the session so it matches the request.
		/// </summary>
		public static RelayMessage CreateResponse(RelayMessage request) => new RelayMessage {
			Sender = request.Recipient,
			Recipient = request.Sender,
			Session = request.Session,
			RequestTimestamp = request.Timestamp
		};

		public override string ToString() => "REL(" + (IsRequest ? "Q" : "R") + "," + Sender.ToPrintableString() + "," + Recipient.ToPrintableString() + "," + Type.Kind + "," + Session + ")";
	}
}
