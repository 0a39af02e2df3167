/*
 * Caches manifest entries in a path-keyed tree and finds the source serving a path by
 * longest-prefix lookup. RegisterSource must cover a path before GetEntry is called for it,
 * because GetEntry throws when no source matches. Each entry is created on the first request for
 * its path under _syncroot, and every later caller for that path shares it. Invalidate removes
 * entries from the tree and discards them outside the lock. Sources are guarded by locking the
 * _sources tree itself, which is a separate lock from the one for entries.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;
using DORLERIA.Security;
using DORLERIA.Publications.Data;
using DORLERIA.Publications;
using DORLERIA.Repositories.Data;
using DORLERIA.Repositories;
using DORLERIA.Exceptions;
using Common;
using Common.Stateful;
using Security.Context;
using DORLERIA.Diagnostics;
using DORLERIA.Messages.Tables;

namespace DORLERIA.Manifest
{
	public class DORLERIAManifestCache : IManifestCache, System.IServiceProvider
	{
		private readonly object _syncroot;
		/// <summary>
		/// Sources keyed by path prefix: a source covers every longer path below its own unless a
		/// deeper source is registered.
		/// </summary>
		private readonly Common.Tree<IManifestSource> _sources;
		private readonly Common.Tree<ManifestEntry> _entries;
		public System.IServiceProvider Parent {get;}
		
		public DORLERIAManifestCache(IServiceProvider parent)
		{
			this.Parent = parent;
			_syncroot = new object();
			_sources = new Common.Tree<IManifestSource>();
			_entries = new Common.Tree<ManifestEntry>();
		}
		public override string ToString()
		{
			return this.GetType().Name;
		}

		protected bool Verbose
		{
			get
			{
				return ClassTrace.IsTraceEnabled(typeof(DORLERIAManifestVerboseTraceFlag));
			}
		}

		/// <summary>
		/// Because this is conditional on DEBUG, other builds drop each Trace call along with the
		/// evaluation of its arguments.
		/// </summary>
		[Conditional("DEBUG")]
		protected void Trace(bool condition,string message,params object[] data)
		{
			if(condition)
			{
				Log.Create(LogSeverity.debug)
					.WithHeader("[{0,-30}] {1}",this,message)
					.WithData(data)
					.Submit();
			}
		}

		protected void Warning(bool condition,string message,params object[] data)
		{
			if(condition)
			{
				Log.CreateWarning()
					.WithHeader("[{0,-30}] {1}",this,message)
					.WithData(data)
					.Submit();
			}
		}

		internal IManifestSource GetSource(IEnumerable<string> argument)
		{
			string[] path = argument.ToArray();
			IManifestSource result = null;
			lock(_sources)
			{
				// Tries prefixes from the full path down to the empty one and keeps the first hit,
				// so the deepest source wins. For [a,b,c] with sources at [a] and [], it tries
				// [a,b,c], then [a,b], then [a], and returns the source at [a].
				for(int k=path.Length;0<=k;k--)
				{
					IManifestSource source
						= _sources.Get(path.Take(k));
						
					if(source!=null) { result = source; break; }
				}
			}
			return result;
		}

		/// <summary>
		/// Forwards to Parent and returns null when there is no parent.
		/// </summary>
		object System.IServiceProvider.GetService(Type stype)
		{
			return this.Parent?.GetService(stype);
		}

		public async Task<IManifestEntry> GetEntry(IEnumerable<string> path)
		{
			IManifestSource source = this.GetSource(path);
			if(source==null)
			{
				throw new FileNotFoundException("E4431-02: manifest source not registered for path "+Common.StringExtensions.ToRootedPath(path).Quote()+".");
			}

			ManifestEntry result;
			// Doing get-or-create under one lock makes concurrent requests for a path share a
			// single ManifestEntry.
			lock(_syncroot)
			{
				ManifestEntry existing = _entries.Get(path);
				if(existing!=null)
				{
					result = existing;
				}
				else
				{
					result = new ManifestEntry(this,source,path);
					_entries.Set(path,result);
				}
			}

			// Readiness is awaited after the lock is released, because C# forbids await inside
			// lock and other paths must not wait behind this entry.
			await result.IsReady();
			return result;
		}


		public void Invalidate(IEnumerable<string> path,bool recurse)
		{
			IEnumerable<ManifestEntry> removed;
			lock(_syncroot)
			{
				if(recurse)
				{
					// ToList snapshots the entries before Clear changes the tree, so they can
					// still be discarded afterwards.
					removed = 
						_entries.SelfAndDescendants(path)
							.Select(t=>t.Value)
							.OfType<ManifestEntry>()
							.ToList();

					_entries.Clear(path);
				}
				else
				{
					ManifestEntry single
						= _entries.Get(path);

					if(single!=null) removed = new ManifestEntry[]{single};
					else removed = new ManifestEntry[0];
				}

				// The path's own node is set to null in both modes, so the next GetEntry for it
				// builds a fresh entry.
				_entries.Set(path,null);

				removed.Any();
			}

			if(removed.Any())
			{
				// Discard runs outside the lock, so work it does cannot block other cache callers.
				foreach(ManifestEntry e in removed)
				{
					e.Discard();
				}
			}
		}

		/// <summary>
		/// Uses the same _sources lock that GetSource takes.
		/// </summary>
		public void RegisterSource(IManifestSource source,IEnumerable<string> path=null)
		{
			lock(_sources)
			{
				_sources.Set(path,source);
			}
		}
	}

}
