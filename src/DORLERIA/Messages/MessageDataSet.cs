/*
 * Groups the message, channel and publication tables in one DataSet; the constructor adds each
 * table once and keeps it as a typed property.
 */
namespace DORLERIA.Messages {
	using Abstract;
	using DORLERIA.Messages.Tables;
	using Common;

	public class MessageDataSet : System.Data.DataSet  {
		public MessageTable Messages { get; }
		public ChannelTable Channels { get; }
		public PublicationTable Publications { get; }

		public MessageDataSet() : base("AONMDS4620") {
			Tables.Add(Messages = new MessageTable());
			Tables.Add(Channels = new ChannelTable());
			Tables.Add(Publications = new PublicationTable());
		}

	}
}
