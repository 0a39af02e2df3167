namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes parameters for content retention.
	/// </summary>
	public class RepositoryRetentionParameters
	{
		#region Exposed fields

		/// <summary>
		/// Only a policy name is carried here; its meaning is left to the server.
		/// </summary>
		public string PolicyName;

		#endregion
	}
}
