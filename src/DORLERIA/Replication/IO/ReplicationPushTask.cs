/*
 * Uploads the content of a batch of streams to the repository and then publishes their status.
 * Work expands the streams into stream keys, passes them through the repository's Head call, and
 * uploads the keys Head returns in parallel. It then runs an attach task, one after another, for
 * each stream whose ContentClass is 1. The upload results decide between failing and recording
 * uploads missing from LSR. Retention and the latest replication timestamp are computed lazily,
 * and every upload and attach task shares the same retention.
 */
using

	System;
using

	System.IO;
using

	System.Linq;
using

	System.Threading;

using

	System.Collections.Generic;
using

	System.Threading.Tasks;
using

	Common;

using

	DORLERIA.Replication.Data;
using

	DORLERIA.Streams;
using

	DORLERIA.Streams.Data;

using

	DORLERIA.Streams.IO;
using

	DORLERIA.Publications;
using

	DORLERIA.Publications.Data;
using

	DORLERIA.Repositories;
using

	DORLERIA.Repositories.Data;
using

	DORLERIA.Diagnostics;

using

	DORLERIA.Replication.Abstract;

namespace

	DORLERIA.Replication.IO;

class ReplicationPushTask :

	ReplicationTask<ReplicationResult>
{
	private readonly Lazy<DateTime>					_lastrts;
	private readonly Lazy<RepositoryRetentionParameters>		_retention;

	public DateTime									LastRTS => _lastrts.Value;

	protected RepositoryRetentionParameters Retention => _retention.Value;

	protected StreamReplicationStatus[] Streams  { get; }

	public ReplicationPushTask(IReplicatorContext rc, IEnumerable <StreamReplicationStatus> si)

		:base(rc)
	{
		this.Streams  = si.ToArray();

		// LastRTS is the greatest ReplicationTimestamp in the batch. Work reads it only when
		// Streams is non-empty, which is where Max is defined.
		_lastrts	= new Lazy<DateTime> (() => this.Streams.Select(s => s.ReplicationTimestamp).Max());

		_retention	= new Lazy<RepositoryRetentionParameters>(ValidateRetention);
	}

	bool ShowSummary => ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicationSummaryTraceFlag)) || Verbose;

	RepositoryRetentionParameters ValidateRetention ()
	{
		// The policy name is the collection key in Base32, so every task for the same collection
		// carries the same retention policy name.
		return new RepositoryRetentionParameters
		{
			PolicyName = RC.CollectionKey.ToBase32(),
		};
	}

	protected override void OnStart ()
	{
		if (Streams.Length > 0)
		{
			Work().ContinueWith((t) =>
			{
				SetComplete(t.Exception);
			});
		}
		else
		{
			// An empty batch completes at once without error and leaves Result untouched.
			SetComplete(null);
		}
	}

	RepositoryStreamUploadTask CreateUploadTask(byte[] streamkey)
	{
		return new RepositoryStreamUploadTask(Repository, streamkey, this.Security, true, Retention);
	}

	ReplicationAttachTask CreateAttachTask(StreamReplicationStatus ars)
	{
		return new ReplicationAttachTask(RC, ars, Retention);
	}

	void AssessUploadResult (RepositoryUploadResult[] upresult)
	{
		Result.UploadResults = upresult.ToList();

		var errors = upresult.Count(r => r.Success == false);

		if (0 < errors)
		{
			// Selects failures whose FoundInLSR is true. If there is at least one, the whole
			// upload throws with every non-null error. Failures without that flag are only warned
			// about and recorded in UploadsMissingLSR.
			static bool NotFoundInLSR (RepositoryUploadResult r) => r.Success == false && r.FoundInLSR == true;

			if (upresult.Count(NotFoundInLSR) > 0)
			{
				throw new AggregateException("E5015-12: replication upload unsuccessful:", upresult.Select(r => r.Error).OfType<Exception>());
			}
			else
			{
				Warning(true,$"Q5015-09: content from {errors} of {upresult.Length} stream(s) missing in LSR.");

				Result.UploadsMissingLSR = upresult.Where(r => r.Success == false).ToList();
			}
		}
	}

	async Task Work ()
	{
		Task<RepositoryUploadResult>[] uploads = null;
	
		Result.RepositoryURI = Repository.Location;

		Repository.GetRepositoryService(out IStreamRepositoryAsync seeker, Security);

		var keyset2	= LocatorEnumerator.ExpandLocators(Streams);

		// The key list is replaced by what Head returns, so only those keys are uploaded; an empty
		// reply skips uploading entirely.
		keyset2.StreamKeys	= (await seeker.Head(keyset2.StreamKeys)).ToList();

		if  (keyset2.StreamKeys.Count > 0)
		{
			uploads = keyset2.StreamKeys.Select(s => CreateUploadTask(s).Start()).ToArray();

			AssessUploadResult (await Task.WhenAll(uploads));
		}

		var tobeattached = Streams.Where(s => s.ContentClass == 1).ToArray();

		if  (tobeattached.Length > 0) 
		{
			foreach (var ars in tobeattached)
			{
				// Attach tasks are awaited one after another, not in parallel like the uploads.
				await CreateAttachTask(ars).Start();
			}
		}

		Result.LastRTS = LastRTS;
		Result.NumberOfAttachments = tobeattached.Length;
		// Counts the upload tasks that were started, which is zero when Head returned no keys.
		Result.NumberOfStreams = uploads?.Length ?? 0;
	}
}
