namespace DRATAVEL.Network.Host;

/// <remarks>
/// HTTP verb: OPTIONS <br />
/// path: / <br />
/// Connection probe: the reply names the user of the caller's ticket in X-Cube-UserName.
/// </remarks>
internal class CUBE_OPTIONS: WebTask
{
	public CUBE_OPTIONS(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		this.Trace(this.ShowVerbose,"M4911-06: CUBE OPTIONS interface version " + this.Request.Headers["X-CubeAPIVersion"] + " user " + this.Ticket.UserName + ".");

		this.Response.StatusCode = 200;
		this.Response.AddHeader("X-Cube-UserName",this.Ticket.UserName);

		return true;
	}
}
