namespace Security
{
	/// <summary>
	/// An abstract class providing a foundation for all security-related methods.
	/// </summary>
	public abstract class SecurityMethod
	{
	}
}
