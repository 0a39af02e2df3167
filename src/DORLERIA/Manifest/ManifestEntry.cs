/*
 * Loads the change set for one path from a manifest source once, on first use. It takes the set's
 * first element as the entry itself and tries to parse that element's "manifest.xml" child into a
 * publication manifest. The load starts when _populate.Value is first touched, by IsReady or by
 * the ChangeSet, Manifest or Self properties. Those properties return null with a warning while
 * the load is still running. An empty change set faults the load, but a failed manifest read only
 * logs and leaves Manifest null.
 */
using DORLERIA.Changes;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
namespace DORLERIA.Manifest
{
	internal class ManifestEntry: IManifestEntry
	{
		/// <summary>
		/// Not readonly because Invalidate replaces it. The default Lazy mode makes concurrent
		/// first callers share a single Populate run.
		/// </summary>
		Lazy<Task<PopulateResult>> _populate;
		readonly Lazy<string> _wsuri;
		public ChangeSet ChangeSet
		{
			get
			{
				return Result?.ChangeSet;
			}
		}
		public IServiceProvider Parent
		{
			get;
		}
		public string[] Path
		{
			get;
		}
		public IPublicationManifest Manifest
		{
			get
			{
				return Result?.Manifest;
			}
		}
		public Change Self
		{
			get
			{
				return Result?.Self;
			}
		}
		public IManifestSource Source
		{
			get;
		}
		protected PopulateResult Result
		{
			get => GetResult();
		}
		public bool WasDiscarded
		{
			get; private set;
		}
		protected string WorkspaceURI => _wsuri.Value;
		public ManifestEntry(IServiceProvider parent, IManifestSource source, IEnumerable<string> path)
		{
			Parent = parent ?? throw new ArgumentNullException(nameof(parent));
			Source = source ?? throw new ArgumentNullException(nameof(source));
			// Copies the path so later changes to the caller's sequence cannot alter it; a null
			// path throws here.
			Path = path.ToArray();
			// Only builds the Lazy; Populate does not run until Value is read, so _wsuri is
			// assigned before Populate's traces need WorkspaceURI.
			Invalidate();
			_wsuri = new Lazy<string>(() => Path.ToRootedPath());
		}
		private void Invalidate()
		{
			_populate = new Lazy<Task<PopulateResult>>(Populate);
		}
		public override string ToString()
		{
			return GetType().Name;
		}
		protected bool Verbose
		{
			get
			{
				return ClassTrace.IsTraceEnabled(typeof(DORLERIAManifestVerboseTraceFlag));
			}
		}
		protected void Trace(bool condition, string message, params object[] data)
		{
			if(condition)
			{
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}
		protected void Warning(bool condition, string message, params object[] data)
		{
			if(condition)
			{
				Log.CreateWarning().WithHeader("[{0,-30}] {1}",this, message).WithData(data).Submit();
			}
		}
		public async Task IsReady()
		{
			// Awaiting rethrows any failure from Populate to the caller.
			await _populate.Value;
		}
		public async Task<Stream> ReadContent(IEnumerable<string> relativepath)
		{
			// The relative path is appended to the entry's own path; for example, Path ["a","b"]
			// with ["c"] reads a/b/c.
			return await Source.ReadContent(Path.Concat(relativepath));
		}
		public void Discard()
		{
			if(!WasDiscarded)
			{
				WasDiscarded = true;
				Trace(Verbose, $"M4519-01: DORLERIA manifest {WorkspaceURI.Quote()} discarded.");
			}
		}
		private PopulateResult GetResult()
		{
			PopulateResult result;
			// A faulted load also counts as completed, so Result then throws its failure wrapped
			// in an AggregateException.
			if(_populate.Value.IsCompleted)
			{
				result = _populate.Value.Result;
			}
			else
			{
				Warning(true, $"W5158-02: manifest entry {Path.ToRootedPath()} result is not available.");
				result = null;
			}
			return result;
		}
		private async Task<PopulateResult> Populate()
		{
			IPublicationManifest manifest = null;
			try
			{
				var cset = await Source.ReadChangeSet(Path); 
				// An empty change set faults the cached task, so every later IsReady call fails
				// the same way.
				var self = cset.Elements.FirstOrDefault() ?? throw new FileNotFoundException($"E4496-26: object {Path.ToPath().Quote()} was not found.");
				manifest = await TryReadManifest(self.ExtractChange("manifest.xml"));
				Trace(Verbose, $"M4431-05: DORLERIA manifest {WorkspaceURI.Quote()} populated:", manifest?.ToDebugString(), cset.ToDebugString());
				return new PopulateResult()
				{
					Manifest = manifest,
					ChangeSet = cset,
					Self = self
				};
			}
			catch(Exception e)
			{
				Warning(Verbose, $"E4546-09: DORLERIA manifest cache failed to populate {WorkspaceURI.Quote()} [{e.GetType().Name}]:", e);
				throw e.PreserveStackTrace();
			}
		}
		private async Task<IPublicationManifest> TryReadManifest(Change element)
		{
			IPublicationManifest manifest = null;
			try
			{
				// A non-visible element is not read and yields a null manifest.
				if(element.IsUserVisible())
				{
					using(var content = await Source.ReadContent(Path.Concat(new string[] { element.Name })))
					{
						manifest = XmlManifestFactory.Read(content);
					}
				}
				else
				{
					Warning(Verbose, $"W4436-01: DORLERIA manifest {WorkspaceURI.Quote()} file was not present.");
				}
			}
			catch(Exception e)
			{
				// Read and parse errors are swallowed so the change set still populates without a
				// manifest.
				Warning(Verbose, $"E4967-02: DORLERIA manifest acquisition failed: {e.Message}", e);
			}
			return manifest;
		}
		#region Nested Types
		protected  class PopulateResult
		{
			public ChangeSet ChangeSet;
			public IPublicationManifest Manifest;
			public Change Self;
		}
		#endregion
	}
}
