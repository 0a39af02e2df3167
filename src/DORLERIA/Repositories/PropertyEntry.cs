/*
 * Holds one named, typed value that an asynchronous getter produces from a repository locator and
 * a security context. Non-shared entries call the getter on every request. Shared entries keep one
 * cache entry per user name and repository location, and each cache entry hands the same task to
 * every caller with that key. Clear drops all cache entries and disposes the results that
 * completed successfully and implement IDisposable.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Common;
using DORLERIA.Repositories.Abstract;
using DORLERIA.Content;

namespace DORLERIA.Repositories
{
	internal class PropertyEntry
	{
		/// <summary>
		/// Keyed by "user@location"; used only when IsShared is true, and guarded by locking on the
		/// dictionary itself.
		/// </summary>
		private readonly Dictionary<string, CacheEntry> _cache;

		public Type Type { get; }
		public string Name { get; }
		protected Func<IRepositoryLocator, global::Security.Context.ISecurityContext, Task<object>> Getter { get; }
		public bool IsShared { get; }

		public PropertyEntry(Type type, string name, Func<IRepositoryLocator, global::Security.Context.ISecurityContext, Task<object>> getter, bool isshared = false)
		{
			Type = type;
			Name = name;
			Getter = getter;
			IsShared = isshared;
			_cache = new Dictionary<string, CacheEntry>();
		}

		protected bool Verbose => RepositoryManager.Verbose;

		public override string ToString()
		{
			return $"RPE({Name ?? Type.Name})";
		}

		private void Trace(bool condition, string message)
		{
			if (condition)
			{
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
			}
		}

		/// <summary>
		/// Shared path example: user "user1" at location "repoA" maps to key "user1@repoA". The
		/// first call creates the cache entry, and every later call with that key returns the same
		/// task, including a faulted one, until Clear runs.
		/// </summary>
		public Task<object> GetInstance(IRepositoryLocator r, global::Security.Context.ISecurityContext s)
		{
			if (IsShared)
			{
				CacheEntry cacheentry;

				// The lookup and the insert happen under one lock, so two concurrent first calls
				// cannot create two entries for the same key.
				lock (_cache)
				{
					var key = DeriveCacheKey(r, s);

					if (_cache.TryGetValue(key, out cacheentry) == false)
					{
						cacheentry = new CacheEntry(this, r, s);
						_cache.Add(key, cacheentry);

						Trace(Verbose, $"M4554-12: entry {key} created.");
					}
				}

				// The task is read outside the lock; the getter starts here on first access, not
				// while the lock is held.
				return cacheentry.Instance;
			}
			else
			{
				return Getter(r, s);
			}
		}

		public void Clear()
		{
			using (var dc = new Common.DisposalContext(true))
			{
				// Entries are handed to the disposal context under the lock and disposed when the
				// using block ends.
				lock (_cache)
				{
					if (_cache.Count > 0)
					{
						dc.AddDisposal(_cache.Values); // delayed disposal (outside lock).
						_cache.Clear();
					}
				}
			}
		}

		private string DeriveCacheKey(IRepositoryLocator r, global::Security.Context.ISecurityContext s)
		{
			// The key combines only the user name and the location; two contexts with the same
			// user name share one entry.
			return s.UserName + "@" + r.Location;
		}

		private class CacheEntry : IDisposable
		{
			/// <summary>
			/// Lazy in its default thread-safe mode runs CreateInstance at most once, even when
			/// several callers read Instance at the same time.
			/// </summary>
			private readonly Lazy<Task<object>> _factory;
			public IRepositoryLocator Repository { get; }
			public global::Security.Context.ISecurityContext Security { get; }
			public PropertyEntry Property { get; }
			public Task<object> Instance { get { return _factory.Value; } }

			public CacheEntry(PropertyEntry p, IRepositoryLocator r, global::Security.Context.ISecurityContext s)
			{
				Property = p;
				Repository = r;
				Security = s;
				_factory = new Lazy<Task<object>>(CreateInstance);
			}

			private Task<object> CreateInstance()
			{
				return Property.Getter(Repository, Security);
			}

			/// <summary>
			/// Only a task that has already completed without fault has its result disposed; a task
			/// that is still running or has faulted is left alone.
			/// </summary>
			public void Dispose()
			{
				if (_factory.IsValueCreated)
				{
					if (_factory.Value.IsCompleted)
					{
						if (!_factory.Value.IsFaulted)
						{
							if (_factory.Value.Result is IDisposable d)
							{
								d.Dispose();
							}
						}
					}
				}
			}
		}
	}
}
