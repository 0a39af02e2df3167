/*
 * MOVE reuses the shared copy-or-move action, passing ismove true so the base performs a move
 * rather than a copy.
 */
using Common;
using Communication.Interfaces.DAV;
using Communication.Interfaces;

namespace Communication.Server.DAV.Actions
{
    // [DAVContext.Execute]
    internal class DAV_MOVE : DAVCopyMoveAction
    {
        public DAV_MOVE(DAVContext davc) : base(davc,ismove:true) {}
    }
}
