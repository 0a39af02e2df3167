namespace DORLERIA.Repositories.Data
{
	/// <summary>
	/// Describes a stream that exists in the repository, in the scope of an associated parent stream.
	/// </summary>
	public class RetentionStreamInfo
	{
		#region Public state

		/// <summary>
		/// FileSize is a plain long with no sentinel for an unknown size.
		/// </summary>
		public byte[] StreamKey;
		public long FileSize;
		public bool IsMetadata;

		#endregion
	}
}
