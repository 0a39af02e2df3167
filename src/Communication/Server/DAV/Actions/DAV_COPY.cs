/*
 * Selects copy mode of the shared copy/move action and adds nothing else.
 */
namespace Communication.Server.DAV.Actions
{
	internal class DAV_COPY : DAVCopyMoveAction
	{
		public DAV_COPY(DAVContext davc)
			: base(davc, false)
		{
		}
	}
}
