namespace DRATAVEL.Network.Host;

using DRATAVEL.Data;

/// <remarks>
/// HTTP verb: POST <br />
/// path: /retain/
/// </remarks>
internal class CUBE_RETAIN: WebCubeTask<RetentionRequest,RetentionResponse>
{
	public CUBE_RETAIN(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		base.OnBegin();

		this.APIResult = CUBEFunctionDriver.Retain(this,this.APIRequest);

		return true;
	}
}
