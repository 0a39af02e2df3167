/*
 * Searches one or more repositories for publications under a set of anchors and returns the
 * matching records along with their manifest headers. Callers configure the task fluently with
 * anchors, repositories, a content type, a time window and a direction, then call Begin. Work
 * builds one read request per anchor and opens a reader for every pair of repository service and
 * request. It reads from each reader concurrently and flattens all records into
 * Result.Publications, then derives Result.Manifests through the publication cache. Success or
 * failure is reported through SetComplete.
 */
#region Using directives

using DORLERIA.Extensions;
using DORLERIA.Publications.Abstract;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using Common;
using Common.Collections;
using Security.Context;

#endregion

namespace DORLERIA.Publications;

public class SearchTask : PublisherTask<PublicationSearchResult>
{
	public DateTime? After { get; set; }
	public DateTime? Before { get; set; }
	public string ContentType { get; set; }
	public bool Forward { get; set; }
	protected IRepositoryAccessContext RAC { get; }

	/// <summary>
	/// Takes its security from the access context and adds no repository, so repositories must be
	/// supplied later through WithRepositories.
	/// </summary>
	public SearchTask(IRepositoryAccessContext rac) : base(rac.Security)
	{
		RAC = rac ?? throw new ArgumentNullException(nameof(rac));
	}

	/// <summary>
	/// rac?.Security lets a null context reach the null check below instead of failing in the base
	/// call.
	/// </summary>
	public SearchTask(IRepositoryLocator repository, IRepositoryAccessContext rac) : base(rac?.Security, repository)
	{
		RAC = rac ?? throw new ArgumentNullException(nameof(rac));
	}

	/// <summary>
	/// Wraps a bare security context in a SimpleRepositoryAccessContext, so this path also stores
	/// an access context.
	/// </summary>
	public SearchTask(IRepositoryLocator repository, ISecurityContext security) : this(repository, new SimpleRepositoryAccessContext(security))
	{
	}

	/// <summary>
	/// Tracing is on when the base setting enables it or when class tracing is enabled for
	/// SearchTask.
	/// </summary>
	protected override bool Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(SearchTask));

	public SearchTask WithAnchor(byte[] anchor)
	{
		AddAnchor(anchor);
		return this;
	}

	public SearchTask WithAnchors(IEnumerable<byte[]> anchors)
	{
		AddAnchors(anchors);
		return this;
	}

	public SearchTask WithContentType(string contenttype)
	{
		ContentType = contenttype;
		return this;
	}

	public SearchTask WithRepositories(IEnumerable<IRepositoryLocator> repositories)
	{
		if (repositories != null)
		{
			foreach (var repo in repositories)
				AddRepository(repo);
		}

		return this;
	}

	/// <summary>
	/// Both bounds are overwritten on each call, so leaving one out clears any value set earlier.
	/// </summary>
	public SearchTask WithTimeParameters(DateTime? after = null, DateTime? before = null)
	{
		After = after;
		Before = before;
		return this;
	}

	public SearchTask WithDirection(bool forward)
	{
		Forward = forward;
		return this;
	}

	/// <summary>
	/// Because Work is async, its exceptions, including the missing-repository error, are stored in
	/// the returned task and reach Complete; this catch only sees failures in starting the task or
	/// attaching the continuation.
	/// </summary>
	public override void Begin()
	{
		try
		{
			(Work()).ContinueWith(Complete);
		}
		catch (Exception xc)
		{
			SetComplete(xc);
		}
	}

	private async Task Work()
	{
		// Builds one read request per anchor digest; with no anchors, items and tasks stay empty
		// and the result holds empty arrays.
		PublicationReadParameters[] parameters = (from a in Anchors
												  select new PublicationReadParameters
												  {
													  AnchorKey = a,
													  ContentType = ContentType,
													  After = After,
													  Before = Before,
													  Forward = Forward
												  }).ToArray();

		// Turns each repository locator into a publication service bound to the task's security
		// context.
		IPublicationService[] services = (from r in Repositories
										  select r.GetRepositoryService<IPublicationService>(Security)
										  ).ToArray();

		// Checked after the services are built, so a task with no repositories faults with this
		// error inside Work.
		if (!services.Any()) throw new ArgumentException("E4523-14: search repository required.");

		// Cross product of services and requests: 2 services and 3 anchors give 6 items, each
		// opening its own reader in the SearchItem constructor.
		SearchItem[] items = (from r in services
							  from p in parameters
							  select new SearchItem(r, p)).ToArray();

		var tasks = (from i in items
					 select WorkOnItem(i)
					).ToArray();

		// All reads run concurrently; if any of them fails, the await throws and the lines below
		// never assign the Result fields.
		await Task.WhenAll(tasks);

		// Records are flattened in item order, which runs service by service and, within each
		// service, anchor by anchor.
		Result.Publications = (from t in tasks
							   from p in t.Result.Publications
							   select p).ToArray();

		Result.Manifests = GetManifests(Result.Publications);
	}

	/// <summary>
	/// Task.Exception is null for a task that ran to completion, so SetComplete receives null on
	/// success and the aggregate exception on failure.
	/// </summary>
	private void Complete(Task t)
	{
		SetComplete(t.Exception);
	}

	private async Task<PublicationSearchResult> WorkOnItem(SearchItem item)
	{
		var result = new PublicationSearchResult();

		// Each item makes a single ReadNext call; no further batches are requested here.
		result.Publications = await item.Reader.ReadNext(0);
		result.Location = item.Location;

		return result;
	}

	private PublicationManifestHeader[] GetManifests(PublicationRecord[] publications)
	{
		// Distinct drops repeated entries returned by PublicationCache.Lookup before their headers
		// are taken, and the headers are then sorted newest publication time first.
		return (from e in publications.Select(PublicationCache.Lookup).Distinct()
				select e.Header
				).ToArray().OrderByDescending(h => h.PublicationTime).ToArray();
	}

	/// <summary>
	/// Opens its reader at construction, so building the items array already calls Read once for
	/// each service and request pair.
	/// </summary>
	private class SearchItem
	{
		public SearchItem(IPublicationService r, PublicationReadParameters p)
		{
			Location = r.Location;
			Reader = r.Read(p);
		}

		public string Location { get; }
		public IPublicationEnumerator Reader { get; }
	}
}
