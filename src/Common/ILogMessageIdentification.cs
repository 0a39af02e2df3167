/*
 * Shared base of log messages and log templates, giving each a string key.
 */
namespace Common
{
	public interface ILogMessageIdentification
	{
		string Key { get; }
	}
}
