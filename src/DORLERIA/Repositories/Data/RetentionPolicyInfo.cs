namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes the retention policy that has been applied to a publication.
	/// </summary>
	public class RetentionPolicyInfo
	{
		#region Public state

		#endregion
	}
}
