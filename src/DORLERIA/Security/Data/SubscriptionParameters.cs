namespace DORLERIA.Security.Data
{
	/// <summary>
	/// internal use only
	/// </summary>
	public class SubscriptionParameters
	{
		/// <summary>
		/// Plain untyped request for a subscription exchange.
		/// </summary>
		public string Action;
		public string ContentType;
		public byte[] Content;
	}
}
