/*
 * Uploads to one repository every stream reachable from a list of locators that the repository
 * does not already hold. On start, Work runs on the thread pool. It enumerates the locators'
 * repository streams and drops the keys for which Head returns true. It then Puts each remaining
 * stream, read from the local stream cache. A continuation then completes the task with any
 * exception Work raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Streams.Diagnostics;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Write;

namespace DORLERIA.Streams.IO
{
	public class RepositoryLocatorUploadTask : RepositoryTask<RepositoryUploadResult>
	{
		protected List<IStreamLocator> Locators { get; }

		protected IRepositoryLocator Repository { get; }

		private readonly Lazy<IStreamRepository> _streamrepository;
		protected IStreamRepository StreamRepository => _streamrepository.Value;

		public RepositoryLocatorUploadTask(IRepositoryLocator repository)
		{
			Repository = repository;
			Locators = new List<IStreamLocator>();
			// The repository client is resolved lazily, on first use inside Work, not at
			// construction.
			_streamrepository = new(()=>Manager.GetStreamRepository(Repository));
		}

		public RepositoryLocatorUploadTask(IRepositoryLocator repository,IStreamLocator locator) : this(repository)
		{
			Locators.Add(locator);
		}

		protected override void OnStart()
		{
			Task.Run(Work)
				.ContinueWith(t => { SetComplete(t.Exception); });
		}

		private void Work()
		{
			var sourcestreamkeys = new LocatorEnumerator().WithLocators(Locators).GetRepositoryStreams().Select(e => e.StreamKey).ToArray();
			sourcestreamkeys = MultiHead(sourcestreamkeys).ToArray();
			foreach(var streamkey in sourcestreamkeys)
			{
				using(var stream = Manager.LocalStreamCache.Get(streamkey))
				{
					StreamRepository.Put(stream, null);
				}
			}
		}

		private IEnumerable<byte[]> MultiHead(IEnumerable<byte[]> arguments)
		{
			List<byte[]> filter;
			
			filter = new List<byte[]>();
			foreach(var sm in arguments)
			{
				// Head is called once per key, and keys it reports as present are not uploaded
				// again.
				if(!StreamRepository.Head(sm))
				{
					filter.Add(sm);
				}
			}
			return filter;
		}
	}
}
