/*
 * Reads change-set publications anchored to the collection key, starting after LastATS and moving
 * forward in time. Work reads pages from the repository's publication service until a page comes
 * back empty or more than MaxCount publications have been gathered. Each record is decoded with
 * keys resolved through GetProtection, and a record that fails to decode is logged and skipped.
 * Results accumulate in Result.Publications, which the constructor creates so that it is never
 * null.
 */
using

	System;
using

	System.Linq;
using

	System.Threading;
using

	System.Threading.Tasks;

using

	System.Collections.Generic;

using

	Common;

using

	DORLERIA.Publications;
using

	DORLERIA.Repositories;
using

	DORLERIA.Repositories.Data;
using

	DORLERIA.Replication.Data;
using

	DORLERIA.Diagnostics;

using

	DORLERIA.Publications.Data;
using

	Security.Interfaces;
using

	DORLERIA.Replication.Converters;
using

	DORLERIA.Replication.Abstract;

namespace

	DORLERIA.Replication.IO;

class ReplicationPullTask :

	ReplicationTask<ReplicationResult>
{
	protected DateTime						   LastATS  { get; }

	public int								   MaxCount { get; } = 100;

	public ReplicationPullTask(IReplicatorContext context, DateTime lastats)
		: base(context)
	{
		this.LastATS = lastats;

		this.Result.Publications = new List<ChangeSetPublication>();
	}

	public override void Begin()
	{
		Work().ContinueWith(t => { SetComplete(t.Exception); });
	}

	async Task Work()
	{
		RC.Repository.GetRepositoryService(out IPublicationService publisher, RC.Security);

		// Wraps GetProtection, which takes its key identifier by reference, as a plain function of
		// a key identifier for the encoder.
		ISecurityProtocolProtection ProtectionProvider (string k) => GetProtection(ref k);
			
		var decoder		= new PublicationEncoder(ProtectionProvider);
			
		var reader		= publisher.Read(new PublicationReadParameters()
		{
			AnchorKey	= RC.CollectionKey,
			ContentType	= "x-application/aonrpl-4271-07-03",
			After		= this.LastATS,
			Forward		= true
		});

		PublicationRecord[] items;

		do
		{
			items		=  await reader.ReadNext(0);

			// TryDecode returns null for a record that fails to decode, and OfType drops those
			// nulls, so a bad record costs nothing but a warning.
			var insets	= items.Select
							(
								pr	=>	TryDecode(decoder, pr)
							)

							.OfType<ChangeSetPublication>()

							.ToList()
							;

			// The loop condition is tested only after a whole page is added, so the total can pass
			// MaxCount; for example, 95 collected plus a page of 40 gives 135. With exactly 100
			// collected it reads once more.
			Result.Publications.AddRange(insets);
		}

		while (0 < items.Length && Result.Publications.Count <= MaxCount);
	}

	ChangeSetPublication TryDecode(PublicationEncoder decoder, PublicationRecord pr)
	{
		try
		{
			return decoder.Decode<ChangeSetPublication>(pr);
		}
		catch (Exception exception)
		{
			// The record is skipped after this warning; the read loop continues with the rest of
			// the page.
			Warning(true, $"W4707-20: publication record {pr.ContentKey.To20String()} decoding error:", exception);
		}

		return null;
	}
}
