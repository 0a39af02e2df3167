namespace DRATAVEL.Network.Host;

using System.Threading.Tasks;
using DRATAVEL.Data;
using DRATAVEL.Replication;

/// <remarks>
/// HTTP verb: POST <br />
/// path: /PUSH <br />
/// Pulls the catalog's replication records, under this repository's own credential, from the
/// repository named by Source and writes them into this repository.
/// </remarks>
internal class CUBE_PUSH: WebCubeTask<PushRequest,PushResult>
{
	public CUBE_PUSH(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		base.OnBegin();

		_ = this.Work().ContinueWith(t => this.SetComplete(t.Exception));

		return false;
	}

	private async Task Work()
	{
		CUBEFunctionDriver.CheckAccess(this,PermissionLevel.All);

		IBRIRORIOClient source = DRATAVELFactory.GetClient(this.APIRequest.Source, this.DispatcherR.Security);
		PullResult pulled = await source.Pull(new PullParameters { Destination = this.Dispatcher.Server.Location });

		new CUBE4456ReplicationWriter(this.Dispatcher.ConnectionFactory) { CertificateCache = this.Dispatcher.Server.CCM }
			.Write(new ReplicationWriteParameters { Records = pulled.ReadResult.Records });

		this.APIResult = new();
	}
}
