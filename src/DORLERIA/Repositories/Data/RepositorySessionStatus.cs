using System;
using System.Collections.Generic;

namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes the status of an active repository session.
	/// </summary>
	public class RepositorySessionStatus
	{
		#region Exposed fields

		/// <summary>
		/// Retrieves the currently active storage quota for the session.
		/// </summary>
		public long ActiveQuota;

		/// <summary>
		/// Retrieves the asserting storage quota for the session.
		/// </summary>
		public long AssertedQuota;

		/// <summary>
		/// Contains the display name of the repository.
		/// </summary>
		public string DisplayName;

		/// <summary>
		/// Contains an exception closely matching a connection error.
		/// </summary>
		public Exception Error;

		/// <summary>
		/// Contains the hostname for the repository.
		/// </summary>
		public string HostName;

		/// <summary>
		/// Contains a boolean flag indicating whether the repository is currently connected.
		/// </summary>
		public bool IsConnected;

		/// <summary>
		/// Contains the location of the repository as identified by the caller in the status request or currently
		/// used by the repository for outgoing connections. For direct connections, the selected location is always
		/// identical to the requested location. For guest sessions as well as package sessions, the requested location
		/// applies to the hub, whereas the selected location identifies the remote repository to which traffic is 
		/// being redirected.
		/// </summary>
		public string Location;

		/// <summary>
		/// Contains the canonical repository location, e.g. as obtained from a location discovery CEA override
		/// on the local hub. In contrast to this, the location setting contains the location used to obtain a
		/// session for the repository, which could be an alias such as '.' or a DNS name. 
		/// </summary>
		public string CanonicalLocation;

		/// <summary>
		/// Contains the owner principal of the repository.
		/// </summary>
		public string Owner;

		/// <summary>
		/// Contains the session identifier for logged in repositories.
		/// </summary>
		public string SessionIdentifier;

		/// <summary>
		/// Contains the storage key of the repository.
		/// </summary>
		public byte[] StorageKey;

		/// <summary>
		/// Contains the authenticated user name.
		/// </summary>
		public string UserName;

		/// <summary>
		/// Contains the certificate associated with the authenticated user.
		/// </summary>
		public byte[] Certificate;

		/// <summary>
		/// Contains a string describing whether the manifest is available or not.
		/// </summary>
		public string ManifestStatus;

		/// <summary>
		/// Contains a boolean flag describing whether the manifest is available or not.
		/// </summary>
		public bool IsManifestAvailable;

		/// <summary>
		/// Contains the generic access policy known by the server for the current user.
		/// </summary>
		public string GeneralAccess;

		/// <summary>
		/// Contains the number of hours the client has used in TDC minutes.
		/// </summary>
		public decimal BSUsed;

		/// <summary>
		/// Contains the number of hours the client has purchased in TDC minutes.
		/// </summary>
		public decimal BSPurchased;

		/// <summary>
		/// Contains the implementation name and version of the server.
		/// </summary>
		public string Implementation;

		/// <summary>
		/// Contains the server version as a string.
		/// </summary>
		public string ServerVersion;

		/// <summary>
		/// Contains the server timestamp of the session (ISO8601).
		/// </summary>
		public DateTime ServerTimestamp;

		/// <summary>
		/// Contains the services offered by the repository.
		/// </summary>
		public List<string> RepositoryServices;

		/// <summary>
		/// Contains the endpoint protocol to use to access the MessageServer 
		/// </summary>
		public string EndpointProtocol;

		/// <summary>
		/// This flag and AuthenticationMethod are set from the server response; nothing here
		/// validates them.
		/// </summary>
		public bool AcceptsClientCertificates;

		public string AuthenticationMethod;

		/// <summary>
		/// Contains the endpoint locations to use as a choice in SSO situations.
		/// </summary>
		public List<string> EndpointLocations;

		/// <summary>
		/// Contains the first of the available locations in the session.
		/// </summary>
		public string SelectedLocation;

		/// <summary>
		/// Contains true if the server supports distributed access mode.
		/// </summary>
		public bool IsDistributed;

		#endregion

		#region Public methods

		/// <summary>
		/// Returns true if and only if the repository provides write access to this user.
		/// </summary>
		/// <returns>Retuirns true if the repository provides write access, false otherwise.</returns>
		public bool CanWrite()
		{
			// This comparison is case sensitive, unlike RepositoryMonitorStatus.CanWrite, so
			// "write" in lowercase returns false here.
			return this.GeneralAccess == "Write" || this.GeneralAccess == "Owner" ? true : false;
		}

		#endregion
	}
}
