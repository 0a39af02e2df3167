/*
 * Contract for a repository that accepts any object to write.
 */
namespace DORLERIA.Interfaces
{
	public interface IObjectRepository
	{
		void WriteObject(object argument);
	}
}
