namespace QUASADEX.Attributes
{
	/// <summary>
	/// Kind of a serialization identifier; apart from Context and GUID the value is the tag used on
	/// the wire.
	/// </summary>
	public enum SyntaxIdentifier
	{
		Context = 0,
		GUID = 1,
		ExceptionErrorInfo = 0x0101,
	}
}
