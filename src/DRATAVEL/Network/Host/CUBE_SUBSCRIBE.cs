namespace DRATAVEL.Network.Host;

using DRATAVEL.Data;

/// <remarks>
/// HTTP verb: POST <br />
/// path: /subscribe/
/// </remarks>
internal class CUBE_SUBSCRIBE: WebCubeTask<SubscribeRequest,SubscribeResponse>
{
	public CUBE_SUBSCRIBE(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		base.OnBegin();

		this.APIResult = CUBEFunctionDriver.Subscribe(this,this.APIRequest);

		return true;
	}
}
