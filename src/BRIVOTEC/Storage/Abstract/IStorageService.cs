/*
 * Handles one storage request message within a function call context and returns the response
 * message.
 */
using BRIVOTEC.Network;
using DRATAVEL.Network.Abstract;


namespace BRIVOTEC.Storage.Abstract
{
	public interface IStorageService
	{
		Message ProcessRequest(IFunctionCallContext fcc, Message request);
	}
}
