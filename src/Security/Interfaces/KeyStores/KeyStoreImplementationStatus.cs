namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Actual values are supplied per concrete implementation
	/// </summary>
	public class KeyStoreImplementationStatus
	{
		/// <summary>
		/// Optional version provided by implementation
		/// </summary>
		public object DriverVersion;
	}
}
