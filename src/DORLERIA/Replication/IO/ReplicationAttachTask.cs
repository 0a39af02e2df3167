/*
 * Writes one publication that records a replicated stream's status against the collection. Begin
 * starts Work without awaiting it. Work builds write parameters from a PublicationFactory that
 * uses the protection and key identifier from GetProtection. It anchors the record to the
 * collection key, lets the collection URI read it (and "public" when the collection is public),
 * applies the optional retention and writes through the repository's publication service. Success
 * or fault is then reported through SetComplete.
 */
using

	System;
using

	System.Diagnostics;
using

	System.Threading;
using

	System.Threading.Tasks;

using

	System.Collections.Generic;
using

	System.Linq;

using

	Common;

using

	DORLERIA.Security;
using

	DORLERIA.Security.Data;
using

	DORLERIA.Streams.Data;
using

	DORLERIA.Streams.IO;
using

	DORLERIA.Publications;
using

	DORLERIA.Replication.IO;
using

	DORLERIA.Repositories;
using

	DORLERIA.Replication.Data;
using

	DORLERIA.Replication.Abstract;
using

	DORLERIA.Repositories.Data;

using

	static

	DORLERIA.Replication.GroupCertificateSupplier;
using

	DORLERIA.Exceptions;
using

	DORLERIA.Diagnostics;

namespace DORLERIA.Replication.IO;

class ReplicationAttachTask :
	
	ReplicationTask<ReplicationResult>
{
	protected RepositoryRetentionParameters Retention { get; }

	protected StreamReplicationStatus Status { get; }

	public ReplicationAttachTask	(
										IReplicatorContext rc,
										StreamReplicationStatus status,
										RepositoryRetentionParameters retention = null
									)

		:base(rc)
	{
		Status		= status;
		Retention	= retention;
	}

	public override void Begin()
	{
		// The continuation runs whether Work succeeds or faults, so errors reach SetComplete
		// instead of the caller of Begin.
		Work().ContinueWith(Complete);
	}

	protected override bool Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(ReplicationAttachTask));

	async Task Work()
	{
		Repository.GetRepositoryService(out IPublicationService pubber, Security);

		// keyid starts null and is passed by reference so that GetProtection can supply the key
		// identifier the factory is built with.
		string keyid	= null;
		var protection	= GetProtection(ref keyid);
		var factory		= new PublicationFactory(protection, keyid);

		var writeparms = factory.GetPublicationWriteParameters(Status);

		writeparms.Anchors  = new List<byte[]> { RC.CollectionKey };

		writeparms.Readers  = new List<string>();
		writeparms.Readers.Add(RC.CollectionURI);
			
		writeparms.Retention = Retention;

		if (RC.IsPublic)
		{
			writeparms.Readers.Add("public");
		}

		await pubber.Write(writeparms);
	}

	void Complete(Task t)
	{
		// t.Exception is null on success, which completes without error; on a fault it carries the
		// AggregateException from Work.
		SetComplete(t.Exception);
	}
}
