/*
 * Defines the "Location" DataTable schema, with one row per repository location holding its
 * display name, storage key, owner, last server timestamp, search priority, features and an
 * explicit-trust flag.
 */
using System;
using System.Data;
using DORLERIA.Repositories.Data;

namespace DORLERIA.Repositories.Preferences
{
	/// <summary>
	/// Represents a table of repository information.
	/// </summary>
	public class LocationTable : DataTable
	{
		#region Construction

		public LocationTable() : base("Location")
		{
			var c1 = Columns.Add("Location", typeof(string));
			Columns.Add("DisplayName", typeof(string));
			Columns.Add("StorageKey", typeof(byte[]));
			Columns.Add("Owner", typeof(string));
			Columns.Add("LastServerTimestamp", typeof(DateTime));
			Columns.Add("SearchPriority", typeof(int));
			Columns.Add("Features", typeof(RepositoryFeature));
			Columns.Add("TrustExplicit", typeof(bool));

			// Location is the primary key, so adding a second row with the same location throws.
			this.PrimaryKey = new DataColumn[] { c1 };
		}

		#endregion
	}
}
