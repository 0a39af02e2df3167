namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Encapsulates repository query data.
	/// </summary>
	public class RepositoryQuery
	{
		#region Exposed fields

		/// <summary>
		/// Filter the repositories for this specific location.
		/// </summary>
		public string Location;

		/// <summary>
		/// Can be used to assert search repositories only.
		/// </summary>
		public bool IsSearchRepository;

		/// <summary>
		/// Include only repositories that support this feature.
		/// </summary>
		public RepositoryFeature IsFeatureSupported;

		#endregion
	}
}
