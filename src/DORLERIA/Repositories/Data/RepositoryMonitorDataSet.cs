using System;

using DORLERIA.Repositories.Abstract;
using DORLERIA.Publications.Data;

namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes the structure of the repository monitor information.
	/// </summary>
	public class RepositoryMonitorQueryParameters
	{
		#region Exposed fields

		public string ForUserName;
		/// <summary>
		/// A null filter is allowed by the type; callers must check for it before invoking it.
		/// </summary>
		public Func<IRepositoryLocator, bool> LocationFilter;
		public bool IncludeDisabled;

		#endregion
	}

	public class RepositoryMonitorStatus
	{
		#region Exposed fields

		public string DisplayName;
		public string HostName;
		public string Location;
		public RepositorySessionStatus Session;
		public IPublicationManifest Manifest;
		public RepositoryManifestStatus ManifestStatus;
		public Exception ManifestError;
		public Exception ConnectError;
		public RepositorySettings Settings;

		public bool CommunicationFailed;

		#endregion

		#region Public methods

		/// <summary>
		/// Returns true if and only if the repository provides write access to this user.
		/// </summary>
		/// <returns>Retuirns true if the repository provides write access, false otherwise.</returns>
		public bool CanWrite()
		{
			// The comparison ignores case, so "Write", "WRITE" and "owner" all grant write access;
			// a missing session or access value gives false.
			string a = this.Session?.GeneralAccess?.ToLower();

			return a == "write" || a == "owner" ? true : false;
		}

		#endregion
	}
}
