using Serialization;

namespace Security
{
	/// <summary>
	/// Represents a name in some validation context.
	/// </summary>
	public abstract class AuthenticatedName
	{
		/// <summary>
		/// The principal name.
		/// </summary>
		[BERSerialization(1)] public string Name;

		public override string ToString()
		{
			// Example: an AnonymousName with Name "anonymous" prints as
			// "AnonymousName(anonymous)".
			return GetType().Name+"("+Name+")";
		}
	}
}
