/*
 * Represents the local repository at location "." and offers a single service: the manager's local
 * stream cache.
 */
using System;
using System.Collections.Concurrent;
using DORLERIA.Content;
using DORLERIA.Streams;
using DORLERIA.Repositories.Abstract;

namespace DORLERIA.Repositories
{
	internal class LocalRepositoryEntry : RepositoryEntry
	{
		public LocalRepositoryEntry(RepositoryManager manager)
			: base(manager, ".")
		{
		}

		public override void GetRepositoryService<T>(out T result, IRepositoryAccessContext rac)
		{
			var service = this.Manager.LocalStreamCache;

			// The requested type must be one the cache object can be assigned to, such as its own
			// class or an interface it implements; otherwise NotSupportedException is thrown.
			if (typeof(T).IsAssignableFrom(service.GetType()) == false)
				throw new NotSupportedException(
					$"E4374-21: DORLERIA repository local service [{typeof(T)?.ToString()}] was not supported.");

			result = (T)service;
		}
	}
}
