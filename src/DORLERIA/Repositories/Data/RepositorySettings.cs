using System;

namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes various settings of a repository connection.
	/// </summary>
	public class RepositorySettings
	{
		#region Public state

		/// <summary>
		/// Location and StorageKey mirror the key columns of the Location and Storage preference
		/// tables.
		/// </summary>
		public string Location;
		public byte[] StorageKey;
		public int SearchPriority;
		public RepositoryFeature SearchFeatures;
		public bool CanWrite;
		public string TrustedOwner;
		public string DisplayName;
		public DateTime LastStatus;

		#endregion
	}
}
