namespace Common
{
	/// <summary>
	/// Named priorities for <see cref="ObjectFactoryAttribute"/>; the lowest priority is elected.
	/// </summary>
	public static class ObjectFactoryRanking
	{
		/// <summary>
		/// The default implementation: elected over implementations without an attribute (0).
		/// </summary>
		public const int Default = -1;
	}
}
