/*
 * Defines the "Storage" DataTable schema, keyed by StorageKey, holding the quota, write flag and
 * owner for each storage.
 */
using System.Data;

namespace DORLERIA.Repositories.Preferences
{
	/// <summary>
	/// Represents a table of repository storage information.
	/// </summary>
	public class StorageTable : DataTable
	{
		#region Construction

		public StorageTable() : base("Storage")
		{
			var c1 = Columns.Add("StorageKey", typeof(byte[]));
			// This column is a long, the same type as RepositorySessionStatus.ActiveQuota.
			Columns.Add("ActiveQuota", typeof(long));
			Columns.Add("CanWrite", typeof(bool));
			Columns.Add("Owner", typeof(string));

			this.PrimaryKey = new DataColumn[] { c1 };
		}

		#endregion
	}
}
