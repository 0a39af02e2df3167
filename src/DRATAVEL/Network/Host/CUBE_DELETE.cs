/*
 * Hands the delete request to CUBEFunctionDriver.Delete after the base OnBegin and keeps the
 * driver's reply as the API result.
 */
namespace DRATAVEL.Network.Host;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

/// <remarks>
/// HTTP verb: DELETE <br />
/// path: /repository/location/delete/
/// </remarks>
internal class CUBE_DELETE: WebCubeTask<DeleteRequest,DeleteResponse>
{
	public CUBE_DELETE(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		base.OnBegin();

		this.APIResult = CUBEFunctionDriver.Delete(this,this.APIRequest);

		return true;
	}
}
