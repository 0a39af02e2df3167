/*
 * Hands the attach request to CUBEFunctionDriver.Attach after the base OnBegin, with this task as
 * context, and keeps the driver's reply as the API result.
 */
namespace DRATAVEL.Network.Host;

using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
using global::Security.Context;

/// <remarks>
/// HTTP verb: POST <br />
/// path: /attach/
/// </remarks>
internal class CUBE_ATTACH: WebCubeTask<AttachRequest,AttachResponse>
{
	protected bool ShowSignature => false;
	protected override bool ShowVerbose => true;

	public CUBE_ATTACH(WebCallContext cc): base(cc)
	{
		// Sets an empty result so that APIResult is not null before OnBegin runs.
		this.APIResult = new();
	}

	protected override bool OnBegin()
	{
		base.OnBegin();

		this.APIResult = CUBEFunctionDriver.Attach(this,this.APIRequest);

		return true;
	}
}
