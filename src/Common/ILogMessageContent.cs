/*
 * One body part of a log message: a content type with its object.
 */
namespace Common
{
	public interface ILogMessageContent
	{
		string ContentType { get; }
		object Content { get; }

	}
}
