namespace DRATAVEL.Network.Host;

using Common;
using DRATAVEL.Data;
using DRATAVEL.Serialization;

/// <remarks>
/// HTTP verb: HEAD <br />
/// path: /?d=&lt;base32 content key&gt; (200 when the content is here, else 404) <br />
/// HTTP verb: POST <br />
/// path: /HEAD, body: key set (x-application/cube4296), reply: key set
/// </remarks>
internal class CUBE_HEAD: WebTask
{
	public const string KeySetContentType = "x-application/cube4296";

	public CUBE_HEAD(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		if (this.Request.HttpMethod == "POST")
		{
			HeadRequest request = new() { KeysToCheck = StreamKeySetSerializer.Deserialize(this.Request.InputStream) };
			HeadResponse response = CUBEFunctionDriver.Head(this,request);

			this.Response.StatusCode = 200;
			this.Response.ContentType = KeySetContentType;
			StreamKeySetSerializer.Serialize(response.KeysExisting,this.Response.OutputStream);
		}
		else
		{
			byte[] contentkey = null;

			Check(this.Request.QueryString["d"] is string d && Base32Encoding.TryGetBytes(d,out contentkey),"E4263-09: digest decoding error.");

			HeadResponse response = CUBEFunctionDriver.Head(this,new HeadParameters { ContentKey = contentkey });

			this.Response.StatusCode = response.Exists ? 200 : 404;
		}

		return true;
	}
}
