/*
 * Holds the state that publication tasks build up before they run: a set of anchor keys, an
 * ordered set of repository locators, and the security context given at construction. Subclasses
 * fill both sets through the protected Add methods, which ignore null input. The sets are later
 * read back as digests, or as a single repository used to obtain a publication service.
 */
#region Using directives

using DORLERIA.Extensions;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using Common;
using Common.Collections;
using System.Collections.Generic;
using Security.Context;
using DORLERIA.Streams.Abstract;

#endregion

namespace DORLERIA.Publications.Abstract;

public abstract class PublisherTask<R> : RepositoryTask<R> where R : new()
{
	/// <summary>
	/// Keys built from raw anchor bytes by AddAnchor; the Anchors property exposes only their
	/// digests.
	/// </summary>
	protected readonly HashSet<StreamKey> _anchors;

	protected readonly OrderedSet<IRepositoryLocator> _repositories;

	protected List<byte[]> Anchors => _anchors.Select(s => s.Digest).ToList();

	/// <summary>
	/// Used by GetPublicationService when no repository URI is given.
	/// </summary>
	public IRepositoryLocator Repository => _repositories.TheOneAndOnly();
	public IEnumerable<IRepositoryLocator> Repositories => _repositories;
	public ISecurityContext Security { get; }

	public PublisherTask(ISecurityContext security, IRepositoryLocator repository = null)
	{
		Security = security;
		_anchors = new HashSet<StreamKey>();
		_repositories = new OrderedSet<IRepositoryLocator>();
		// A null repository is ignored, so the set stays empty until a subclass adds one.
		AddRepository(repository);
	}

	protected void AddAnchor(byte[] anchor)
	{
		if (anchor != null) _anchors.Add(StreamKeyManager.LoadKey(anchor));
	}

	protected void AddAnchors(IEnumerable<byte[]> anchors)
	{
		if (anchors != null)
		{
			foreach (var a in anchors)
				AddAnchor(a);
		}
	}

	protected void AddRepository(IRepositoryLocator repository)
	{
		if (repository != null)
			_repositories.Add(repository);
	}

	protected IPublicationService GetPublicationService(string repositoryuri = null)
	{
		IPublicationService service;
		(repositoryuri != null ? Manager.GetRepositoryLocator(repositoryuri) : Repository).GetRepositoryService(out service, Security);
		return service;
	}
}
