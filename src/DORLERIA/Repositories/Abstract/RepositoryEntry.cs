/*
 * Base class for a repository connection identified by a host name. The constructor derives
 * Location from the host name and waits to parse the URI until URI is first read. AddLocations
 * normalizes extra endpoint locations through RepositoryUriValidator and keeps them in insertion
 * order. Subclasses supply the service lookup that takes an access context, and the overload that
 * takes a security context wraps it before forwarding. Status and property requests have default
 * implementations that subclasses may override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Validation;
using Common;
using global::Security.Context;

namespace DORLERIA.Repositories.Abstract
{
	[ObjectDebugCompact]
	internal abstract class RepositoryEntry : MarshalByRefObject, IRepositoryLocator, IRepository
	{
		private readonly Dictionary<string, System.Lazy<Task<object>>> _properties;
		private readonly Lazy<Uri> _uri;

		public abstract void GetRepositoryService<T>(out T result, IRepositoryAccessContext rac) where T : class;

		public virtual bool IsConnected => true;

		public string HostName { get; }
		public string Location { get; }

		/// <summary>
		/// Copies the set into a new list, so the caller gets a snapshot that later AddLocations
		/// calls do not change.
		/// </summary>
		public IEnumerable<string> GivenLocations => this._givenuris.ToList();

		public int MaximumInlineContentLength => 512;
		public int MaximumFragmentLength => 4096;

		public RepositoryManager Manager { get; }

		public virtual string SelectedLocation => this.Location;

		protected Uri URI => this._uri.Value;

		protected readonly Common.Collections.OrderedSet<string> _givenuris = new Common.Collections.OrderedSet<string>();

		public RepositoryEntry(RepositoryManager manager, string hostname)
		{
			this.Manager = manager;
			this.HostName = hostname;
			// "." is kept as is, and any other host gets a "cube:" prefix, so "alpha" becomes
			// "cube:alpha".
			this.Location = "." == hostname ? "." : "cube:" + hostname;
			this._properties = new Dictionary<string, Lazy<Task<object>>>();
			// Parsing is lazy, so an invalid location throws only when URI is first read, not
			// during construction.
			this._uri = new Lazy<Uri>(this.ValidateURI);
		}

		private Uri ValidateURI()
		{
			Uri x;

			// The "." alias cannot be parsed as an absolute URI, so it maps to a fixed local-cache
			// URI.
			if (this.Location == ".")
				x = new Uri("default:local-cache");
			else if (!Uri.TryCreate(this.Location, UriKind.Absolute, out x))
				throw new ArgumentException("E4806-02: repository URI invalid.");

			return x;
		}

		private string ValidateHostName()
		{
			return this.URI.Host;
		}

		internal static bool Verbose => ClassTrace.IsTraceEnabled(typeof(RepositoryEntry));

		public override string ToString()
		{
			return this.GetType().Name + "(" + this.Location + ")";
		}

		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
				Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
		}

		public void AddLocations(string[] epuris)
		{
			// Skips null or empty entries, and also skips entries that the validator normalizes to
			// null.
			foreach (string x in epuris)
				if (!string.IsNullOrEmpty(x))
				{
					string z = RepositoryUriValidator.NormalizeRepositoryURI(x);

					if (z != null)
						this._givenuris.Add(z);
				}
		}

		public void GetRepositoryService<T>(out T result, ISecurityContext security) where T : class
		{
			this.GetRepositoryService(out result, new SimpleRepositoryAccessContext(security));
		}

		public virtual Task<Data.RepositorySessionStatus> GetStatus(ISecurityContext security, params string[] actions)
		{
			// Returns an already-completed task that fills in only Location and HostName and
			// ignores the requested actions.
			return Task.FromResult(new Data.RepositorySessionStatus() { Location = this.Location, HostName = this.HostName });
		}

		public virtual Task<T> GetProperty<T>(ISecurityContext security, string propname)
		{
			// Because of OnlyOnRanToCompletion, a faulted or cancelled lookup produces a cancelled
			// task rather than passing on its exception, and a result of the wrong type faults the
			// task at the cast.
			return this.Manager.GetPropertyEntry(typeof(T), propname, false).GetInstance(this, security).
				ContinueWith(t => (T)t.Result,
				TaskContinuationOptions.OnlyOnRanToCompletion);
		}

		public virtual void Clear()
		{
		}
	}
}
