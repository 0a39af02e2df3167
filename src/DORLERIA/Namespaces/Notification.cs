/*
 * Pairs a write context with a radical; triggering notifications reads its Write.
 */
using DORLERIA.Changes;

namespace DORLERIA.Namespaces;

internal class Notification
{
	public WriteContext Write { get; }
	public ChangeRadical R { get; }

	public Notification(WriteContext write, ChangeRadical r)
	{
		Write = write;
		R = r;
	}
}
