/*
 * Declares a parameter class with no fields, so every instance carries no data.
 */
using Common;

namespace DORLERIA.Interfaces
{
	public class SnapshotQueryParameters
	{

	}
}
