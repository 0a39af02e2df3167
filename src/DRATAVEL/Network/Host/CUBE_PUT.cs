namespace DRATAVEL.Network.Host;

using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using DRATAVEL.Data;

/// <remarks>
/// HTTP verb: POST or PUT <br />
/// path: /PUT, body: the content; header X-CUBE-4365-05-RetentionPolicy names the retention
/// policies; the reply header X4263-15_SHA256 carries the content key (base32).
/// </remarks>
internal class CUBE_PUT: WebTask
{
	public CUBE_PUT(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		_ = this.Work().ContinueWith(t => this.SetComplete(t.Exception));

		return false;
	}

	private async Task Work()
	{
		PutRequest request = new() { Content = this.Request.InputStream, Parameters = new() };

		if (this.Request.Headers["X-CUBE-4365-05-RetentionPolicy"] is string policies)
			request.Parameters.Retention = policies
				.Split(',',StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(name => new RetentionParameters { PolicyName = name })
				.ToList();

		PutResponse response = await CUBEFunctionDriver.Put(this,request);

		this.Response.StatusCode = 200;
		this.Response.AddHeader("X4263-15_SHA256",response.ContentKey.ToBase32());
	}
}
