using System;
using System.Data;

namespace DORLERIA.Notifications.Tables
{
	/// <summary>
	/// Defines the 'notifications' table, which stores DORLERIA notifications for clients.
	/// </summary>
	//
	public class NotificationTable: DataTable
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		//
		public NotificationTable(): base("Notifications")
		{
			// Add columns with default values where required.
			//
			var pk1 = Columns.Add("EventKind", typeof(string));
			// Kind and Instance together form the primary key. Adding a second row with the same
			// pair throws a ConstraintException.
			pk1.AllowDBNull  = false;
			var k2 = Columns.Add("Instance", typeof(string));

			Columns.Add("Content", typeof(string));
			Columns.Add("EventTime", typeof(DateTime));
			var rstatus = Columns.Add("ReceiptStatus", typeof(NotificationReceiptStatus));
			rstatus.AllowDBNull = false;
			Columns.Add("ReceiptTime", typeof(DateTime));

			// 'info' information.
			//
			Columns.Add("Header", typeof(string));
			Columns.Add("Body", typeof(string));
			Columns.Add("Actions", typeof(string));

			// DataTable primary key columns reject null. In practice this makes Instance required
			// even though its own AllowDBNull was never cleared.
			PrimaryKey = new DataColumn[] { pk1, k2 };
		}

		/// <summary>
		/// Add a notification to the notifications table.
		/// </summary>
		/// <param name="eventKind">Event kind string.</param>
		/// <param name="instance">Instance property string.</param>
		/// <param name="content">Content property string.</param>
		/// <param name="eventTime">Event UTC time.</param>
		/// <param name="receiptStatus">Initial 'ReceiptStatus' property.</param>
		/// <returns>The added row.</returns>
		public DataRow AddNotification(string eventKind, string instance, string content, DateTime eventTime, string receiptStatus)
		{
			DataRow row = NewRow();
			row["EventKind"]     = eventKind;
			row["Instance"]      = instance;
			row["Content"]       = content;
			row["EventTime"]     = eventTime;
			// The status arrives as a string but the column type is NotificationReceiptStatus. The
			// text is parsed by name into the enum, and if it cannot be converted the parse
			// throws.
			row["ReceiptStatus"] = (NotificationReceiptStatus)Enum.Parse(typeof(NotificationReceiptStatus), receiptStatus);

			Rows.Add(row);
			return row;
		}
	}
}
