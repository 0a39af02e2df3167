/*
 * Lets an exception report the source location it refers to as a string.
 */
namespace Common.Exceptions
{
	public interface IExceptionWithSourceLocation
	{
		string Location { get; }
	}
}
