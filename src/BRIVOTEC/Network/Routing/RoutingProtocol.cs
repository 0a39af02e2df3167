using System;
using System.Linq;

namespace BRIVOTEC.Network.Routing
{
	/// <summary>
	/// This is the payload of a RoutingMessageType.GetMore request. Providers return a data payload to subscribers, to
	/// pass on their routing tables.
	/// Pass-through routers relay the messages through the hierarchy, adjusting metric as they go.
	/// </summary>
	internal class RoutingData
	{
		public RoutingRule[] Rules;
		public bool More;

		/// <summary>
		/// Timestamps show only ticks modulo one billion, to keep the text short.
		/// </summary>
		public override string ToString() => GetType().Name + "(" + Rules?.FirstOrDefault()?.Timestamp.Ticks % 1000000000 + " .. " + Rules?.LastOrDefault()?.Timestamp.Ticks % 1000000000 + ", " + Rules?.Length + ", " + (More ? "more" : "final") + ")";
	}

	/// <summary>
	/// These are the elements of RoutingData rules, and until I add a new CUBEnet element of RoutingData, this class gets
	/// serialized by the XmlSerializer.
	/// </summary>
	public class RoutingRule
	{
		public DateTime Timestamp;
		public NetworkAddress Destination;
		public int Metric;
	}

	/// <summary>
	/// This is the payload of an Acknowledgement Network message type us used when routing data request is accepted by
	/// the recipient.
	/// </summary>
	internal class RoutingAck
	{
		public DateTime TimestampCommited;

		/// <summary>
		/// Ticks are shown modulo one billion, like in RoutingData.
		/// </summary>
		public override string ToString() => GetType().Name + "(" + (TimestampCommited.Ticks % 1000000000) + ")";
	}
}
