namespace DRATAVEL.Network.Host;

using DRATAVEL.Data;

/// <remarks>
/// HTTP verb: POST <br />
/// path: /query/
/// </remarks>
internal class CUBE_QUERY: WebCubeTask<QueryRequest,QueryResponse>
{
	public CUBE_QUERY(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		base.OnBegin();

		this.APIResult = CUBEFunctionDriver.Query(this,this.APIRequest);

		return true;
	}
}
