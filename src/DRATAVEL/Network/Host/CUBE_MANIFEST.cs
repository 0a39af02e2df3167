namespace DRATAVEL.Network.Host;

using DRATAVEL.Data;

/// <remarks>
/// HTTP verb: POST <br />
/// path: /manifest/
/// </remarks>
internal class CUBE_MANIFEST: WebCubeTask<ManifestRequest,ManifestResponse>
{
	public CUBE_MANIFEST(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		base.OnBegin();

		this.APIResult = CUBEFunctionDriver.Manifest(this,this.APIRequest);

		return true;
	}
}
