namespace DRATAVEL.Network.Host;

using DRATAVEL.Data;

/// <remarks>
/// HTTP verb: POST <br />
/// path: /status/
/// </remarks>
internal class CUBE_STATUS: WebCubeTask<StatusRequest,StatusResponse>
{
	public CUBE_STATUS(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		base.OnBegin();

		this.APIResult = CUBEFunctionDriver.Status(this,this.APIRequest);

		return true;
	}
}
