/*
 * Device that raises key input events and displays text with a header; options defaults to 0.
 */
using System.Threading.Tasks;
using DRATAVEL.UI.STK.Devices;


namespace DRATAVEL.UI.STK
{
	public interface IStkDevice
	{
		event StkKeyInputEventHandler KeyInput;

		Task Display(string text, string header, int options = 0);
	}
}
