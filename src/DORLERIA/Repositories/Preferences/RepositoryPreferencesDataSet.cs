using System.Data;

namespace DORLERIA.Repositories.Preferences
{
	/// <summary>
	/// Describes the structure of the repository preferences data set. 
	/// </summary>
	public class RepositoryPreferencesDataSet : DataSet
	{
		#region Properties

		/// <summary>
		/// Both tables are created once in the constructor and never replaced, so callers may hold
		/// on to these references.
		/// </summary>
		public LocationTable Locations { get; }
		public StorageTable Storages { get; }

		#endregion

		#region Construction

		public RepositoryPreferencesDataSet() : base("RepositorySettings")
		{
			// Each table is registered under its own name, "Location" and "Storage", which become
			// the element names when the set is serialized.
			this.Tables.Add(this.Locations = new LocationTable());
			this.Tables.Add(this.Storages = new StorageTable());
		}

		#endregion
	}
}
