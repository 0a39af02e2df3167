using System;
using System.Collections.Generic;

using DORLERIA.Publications.Data;

namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes a collection of repository adverts obtained from one or more sources.
	/// </summary>
	public class RepositoryAdCollection
	{
		#region Exposed fields

		/// <summary>
		/// Error and Results can both be set, since a source can fail after returning partial
		/// results.
		/// </summary>
		public Exception Error;
		public List<RepositoryAdResult> Results;
		public string Source;

		#endregion
	}

	/// <summary>
	/// Describes a repository advertisement. 
	/// </summary>
	public class RepositoryAdResult
	{
		#region Exposed fields

		/// <summary>
		/// All fields are plain strings and none of them is checked here, so the URIs may be
		/// missing or malformed.
		/// </summary>
		public string DisplayName;
		public string Description;
		public string HomePageURI;
		public string LogoURI;
		public string RepositoryURI;
		public string ResultOrigin;
		public List<ServiceDescriptor> Services;

		#endregion
	}
}
