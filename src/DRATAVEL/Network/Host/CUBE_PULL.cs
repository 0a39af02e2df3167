namespace DRATAVEL.Network.Host;

using System;
using DRATAVEL.Data;
using DRATAVEL.Replication;

/// <remarks>
/// HTTP verb: POST <br />
/// path: /PULL <br />
/// Reads the replication records of the entity kind named by Entity (catalog when empty) changed
/// after NotBefore up to NotAfter.
/// </remarks>
internal class CUBE_PULL: WebCubeTask<PullParameters,PullResult>
{
	public CUBE_PULL(WebCallContext cc): base(cc)
	{
	}

	protected override bool OnBegin()
	{
		base.OnBegin();

		CUBEFunctionDriver.CheckAccess(this,PermissionLevel.All);

		PullParameters p = this.APIRequest;
		ReplicationReadParameters rp = new()
		{
			EntityKind = string.IsNullOrWhiteSpace(p.Entity) ? ReplicationEntityKind.Catalog : Enum.Parse<ReplicationEntityKind>(p.Entity,true),
			RTSAfter = p.NotBefore,
			RTSBefore = p.NotAfter,
		};

		this.APIResult = new() { ReadResult = new CUBE4456ReplicationReader(this.Dispatcher.ConnectionFactory).ReplicationRead(rp) };

		return true;
	}
}
