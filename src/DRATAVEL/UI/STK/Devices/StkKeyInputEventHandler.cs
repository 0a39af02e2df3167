/*
 * Delegate for key input events carrying StkKeyInputEventArgs.
 */
using DRATAVEL.UI.STK;


namespace DRATAVEL.UI.STK.Devices
{
	public delegate void StkKeyInputEventHandler(object sender, StkKeyInputEventArgs args);
}
