/*
 * An abstract class with no members of its own that extends Namespace14Readiness by one level.
 */
namespace DORLERIA.Namespaces.Implementation
{
	public abstract class Namespace1Z : Namespace14Readiness
	{
		protected Namespace1Z()
		{
		}
	}
}
