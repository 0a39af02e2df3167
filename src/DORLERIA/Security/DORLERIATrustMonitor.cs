/*
 * Keeps a cache of manifest entries keyed by publication identifier, where an identifier with a
 * colon is treated as a repository URI and any other as a user name. Each identifier maps to a
 * TrustPidEntry created on demand and given this monitor, and all access to that map goes through
 * GetEntry under a lock. Lookups read the entry for a relation and retry when the result was
 * discarded; Register, Invalidate and Clear change the cache. Search performs the actual lookup,
 * finding a user's manifest through the certificate resolver or a repository's manifest through
 * the repository manifest resolver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Common;
using Common.Collections;
using Common.Stateful;

using Security.Context;

using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security.Data;
using DORLERIA.Security.Trust;
using DORLERIA.Repositories;

namespace DORLERIA.Security
{
	/// DORLERIATrustMonitor coordinates acquisition of the manifest entry for a publication identifier or repository URI.
	public class DORLERIATrustMonitor : ITrustMonitor
	{
		#region Construction

		/// <summary>
		/// Every read or write of this map takes a lock on the map itself.
		/// </summary>
		private readonly Dictionary<string, TrustPidEntry> _entries;

		public ICollectionManager Collections { get; }

		public DORLERIATrustMonitor(ICollectionManager collections)
		{
			Collections = collections ?? throw new ArgumentNullException(nameof(collections));
			_entries = new Dictionary<string, TrustPidEntry>();
		}

		#endregion
		#region Local helpers

		/// <summary>
		/// Tracking output and warning output are also shown whenever this verbose flag is on.
		/// </summary>
		protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIATrustMonitorTraceFlag));

		protected bool ShowTracking => (Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAContactTrackingTraceFlag)));

		protected bool ShowWarnings => (Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAWarningsTraceFlag)));

		public override string ToString()
		{
			return $"{GetType().Name}";
		}

		/// <summary>
		/// Shorthand that logs at debug severity when condition holds.
		/// </summary>
		private void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Trace(true, LogSeverity.debug, message, data);
			}
		}

		private void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition)
			{
				Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}

		private void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}

		/// <summary>
		/// Throws with a generic message when no message is given.
		/// </summary>
		private void Check(bool condition, string message = null)
		{
			if (!condition) throw new ApplicationException(message ?? "E4516-09: trust manager check.");
		}

		#endregion
		#region Lookup/Register/Remove operations

		/// <summary>
		/// Never creates an entry or searches: it returns only what an existing entry already holds
		/// for the implied relation, or null.
		/// </summary>
		public IManifestEntry TryLookup(string pid)
		{
			IManifestEntry result = null;

			var reltype = ImplyRelation(pid);

			var entry = GetEntry(pid, false);

			if (entry != null)
			{
				result = entry.TryGet(reltype)?.Entry;
			}

			Trace(Verbose, $"M4521-03: @TryLookup({pid}, {reltype.ToString()}) => {result?.ToString().SQLIDQuote() ?? "(no result)"}");

			return result;
		}

		/// <summary>
		/// Unlike TryLookup, this creates the entry when missing and waits for its value for the
		/// given relation.
		/// </summary>
		public async Task<IManifestEntry> Lookup(string pid, TrustRelation relation)
		{
			int retrycount = 0;

			IManifestEntry result = null;

			while (true)
			{
				var entry = GetEntry(pid, true);

				if (entry == null)
				{
					break;
				}

				result = (await entry.Get(relation)).Entry;

				// A discarded result is dropped from the cache and fetched again after a short
				// pause.
				if (!result.WasDiscarded)
				{
					break;
				}

				Invalidate(pid);

				// Example: retrycount is 0, then 1, then 2 on successive discards; the third
				// discard meets 2 >= 2, so at most three fetches happen and the last, still
				// discarded, entry is returned.
				if (retrycount++ >= 2)
				{
					Log.Restraint("R4539-24: #####: dicarded mentry {0}!", result.Path.ToRootedPath());
					break;
				}

				await Task.Delay(50);
			}

			return result;
		}

		public bool Register(IManifestEntry mentry)
		{
			var tinfo = TrustPidInfo.Create(mentry);

			// The return value reports whether the entry accepted the new info, which Add decides.
			var added = GetEntry(tinfo.PID, true).Add(tinfo);

			Trace(ShowTracking, added ? LogSeverity.debug : LogSeverity.debug, $"M4516-11: DORLERIA trust {tinfo.PID.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} -> ({tinfo.Manifest.Template.ToString()}, {tinfo.PublicationTime.ToString("u")}, {tinfo.Manifest.GetPropertyText("Version")})");

			return added;
		}

		public void Invalidate(string pid)
		{
			// Blank identifiers are ignored instead of raising, unlike GetEntry.
			if (!string.IsNullOrWhiteSpace(pid))
			{
				lock (_entries)
				{
					_entries.Remove(pid);
				}
			}
		}

		public void Clear()
		{
			lock (_entries)
			{
				_entries.Clear();
			}
		}
		#endregion
		#region Helpers

		/// <summary>
		/// Returns null unless the entry's source is a publication cache manifest source.
		/// </summary>
		private PublicationEntry GetPublicationEntry(IManifestEntry mentry)
		{
			PublicationEntry result = null;

			if (mentry.Source is PublicationCacheManifestSource pcms)
			{
				result = pcms.GetPublicationEntry(mentry.Path);
			}

			return result;
		}
		#endregion
		#region Entry management
		private TrustPidEntry GetEntry(string pid, bool createif)
		{
			// Null or empty identifiers are rejected for every caller of this method, whether or
			// not it creates entries.
			if (string.IsNullOrEmpty(pid)) throw new ArgumentException("E4518-14: missing publication-identifier.");

			TrustPidEntry result;

			lock (_entries)
			{
				// With createif false a missing identifier yields null; with true a new entry is
				// added and returned.
				if (!_entries.TryGetValue(pid, out result) & createif)
				{
					result = new TrustPidEntry(this, pid);

					_entries.Add(pid, result);

					Trace(Verbose, $"M4516-12: DORLERIA trust entry {pid.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} created.", Log.GetStackTrace());
				}
			}

			return result;
		}
		#endregion
		#region Search operations

		/// <summary>
		/// Example: "repo:x" has a colon, so it is a repository relation; "user1" has none, so it
		/// is a user relation.
		/// </summary>
		private TrustRelation ImplyRelation(string pid)
		{
			if (pid.Contains(':'))
			{
				return TrustRelation.Repository;
			}

			return TrustRelation.User;
		}

		/// <summary>
		/// Any relation other than Repository or User throws NotSupportedException.
		/// </summary>
		internal async Task<TrustPidInfo> Search(string pid, TrustRelation relation)
		{
			TrustPidInfo result = null;

			try
			{
				switch (relation)
				{
					case TrustRelation.Repository:
					{
						result = await SearchRepository(pid);
						break;
					}
					case TrustRelation.User:
					{
						result = await SearchUser(pid);
						break;
					}
					default:
					{
						throw new NotSupportedException($"E4519-15: search relation {relation.ToString()} not supported.");
					}
				}

				Trace(Verbose, $"M4519-08: DORLERIA trust search ({pid}, {relation.ToString()}) => [{result}]");
			}
			catch (Exception x)
			{
				// A not-found result is still rethrown but logs no warning.
				if (!(x is FileNotFoundException))
				{
					Warning(ShowWarnings, $"W4521-04: DORLERIA trust search ({pid}, {relation.ToString()}) failed:", x);
				}

				throw x.PreserveStackTrace();
			}

			return result;
		}

		/// <summary>
		/// Finds the user's certificate first, then reloads the manifest entry at that
		/// certificate's manifest path from the collections' manifest cache.
		/// </summary>
		private async Task<TrustPidInfo> SearchUser(string username)
		{
			var matchcertificate = new DORLERIACertificateResolver(Collections);

			// Search for the certificate.

			var clr = await matchcertificate.Lookup(username, new CertificateLookupParameters());

			// Search to see if an entry is found in the Collections cache.
				
			var path = clr.GetManifestEntry()?.Path;

			if (path != null)
			{
				return TrustPidInfo.Create(await Collections.ManifestCache.GetEntry(path));
			}
			
			// The resolver's own error, if any, becomes the inner exception.
			throw new FileNotFoundException("E4518-13: user manifest was not found.", clr.Error);
		}

		/// <summary>
		/// Looks up the repository's manifest under the collections' default security context.
		/// </summary>
		private async Task<TrustPidInfo> SearchRepository(string repositoryuri)
		{
			var security = Collections.DefaultSecurity;

			var repository = RepositoryManager.Instance.GetRepositoryLocator(repositoryuri);

			var resolver = new DORLERIARepositoryManifestResolver(Collections);

			var mentry = await resolver.SearchRepositoryManifest(repository, security);

			if (mentry == null)
			{
				throw new RepositoryManifestException($"E4519-16: repository {repository.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} manifest not found.");
			}

			return TrustPidInfo.Create(mentry);
		}
		#endregion
	} // class DORLERIATrustMonitor
}
