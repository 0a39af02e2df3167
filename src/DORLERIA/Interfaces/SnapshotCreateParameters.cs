/*
 * Carries a single public Label field for creating a snapshot; it starts as null.
 */
using Common;

namespace DORLERIA.Interfaces
{
	public class SnapshotCreateParameters
	{
		public string Label;
	}
}
