using System.Data;

using DORLERIA.Notifications.Tables;

namespace DORLERIA.Notifications
{
	/// <summary>
	/// Defines a data set containing DORLERIA notifications.
	/// </summary>
	public class NotificationsDataSet: DataSet
	{
		/// <summary>
		/// Public accessor for the 'Notifications' table.
		/// </summary>
		public NotificationTable Notifications { get; }

		/// <summary>
		/// Default constructor
		/// </summary>
		public NotificationsDataSet(): base ("NotificationsDataSet")
		{
			// Create tables.
			//
			Tables.Add(Notifications = new NotificationTable());
		}
	}
}
