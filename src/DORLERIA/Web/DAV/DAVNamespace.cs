/*
 * Reads from a remote DAV server through the namespace interfaces. Open sets the server URI, and
 * the first access to Client builds one DAVNamespaceClient for this instance and calls Options on
 * it. Read returns content only when the query asks to include itself. It fetches the path with a
 * GET and buffers the bytes in memory, recording a successful fetch as a file and a failed one as
 * a directory. Open must run before Client is first used.
 */
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using Common;
using Communication.Client.DAV.Data;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace DORLERIA.Web.DAV
{
	public class DAVNamespace : INamespaceIO, INamespaceWithURI
	{
		private System.Uri _uri;

		/// <summary>
		/// Built on first access by ValidateClient and then reused for the lifetime of this
		/// instance.
		/// </summary>
		private readonly Lazy<DAVNamespaceClient> _client;

		protected DAVNamespaceClient Client {
			get {
				return _client.Value;
			}
		}

		protected CookieContainer Cookies { get; }

		public string URI {
			get {
				// Null until Open has set the server URI.
				return _uri?.ToString();
			}
		}

		public DAVNamespace()
		{
			_client = new Lazy<DAVNamespaceClient>(ValidateClient);
		}

		protected void Trace(string message)
		{
			Log.CreateDebug().WithSeverity(LogSeverity.pimp).WithHeader("[{0,-30}] {1}", this, message).Submit();
		}

		/// <summary>
		/// Lazy caches an exception thrown here. If Client is read before Open, every later access
		/// fails for this instance. Anything raised by the Options call also surfaces on that first
		/// access.
		/// </summary>
		private DAVNamespaceClient ValidateClient()
		{
			if(null == _uri) {
				throw new InvalidOperationException("E3423-02: DAV namespace URI required.");
			}

			var client = new DAVNamespaceClient(_uri.ToString(), Cookies);
			client.Options();

			return client;
		}

		/// <summary>
		/// Opens a stream content view on the target DAV server
		/// </summary>
		/// <param name="uri">URI to locate the server and/or collection to provide the content view from</param>
		/// <param name="remainder"><paramref name="uri">URI</paramref> path remainder that IO space should change to</param>
		/// <returns>
		/// This namespace, bound to the server located by <paramref name="uri"/>.
		/// </returns>
		public INamespaceIO Open(System.Uri uri, out string[] remainder)
		{
			var v = UriConverter.ConstructHostUri(uri, null, null)!;

			remainder = uri.Segments;

			_uri = new System.Uri(v);

			this.Trace($"open {_uri.ToString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} => [{this}].");

			return this;
		}

		public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
		{
			throw new NotImplementedException();
		}

		public ChangeSet Read(ReadOptions query = null)
		{
			ChangeSet result = new ChangeSet();

			try {
				// Without IncludeSelf, or with a null query, the returned change set stays empty.
				if(query?.IncludeSelf == true) {
					Change change = null;
					string name = query.Path.LastOrDefault();

					// A last segment whose GET succeeds becomes a file change carrying its
					// content. One whose GET fails becomes a directory change with the same name.
					if(name != null) {
						IStreamContent content = this.OpenRelative(query.Path);

						if(content != null) {
							change = ChangeSetFactory.File(name).WithContent(content);
						} else {
							change = ChangeSetFactory.Directory(name);
						}
					}

					// An empty path falls back to a directory change named $.
					if(change == null) {
						change = ChangeSetFactory.Directory("$");
					}

					result.AddElement(change);
				}

				this.Trace($"read {query?.Path.ToPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}:\n{result.ToDebugString()}");
			} catch(Exception e) {
				this.Trace($"read {query?.Path.ToPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}: {e.Message}");
				throw;
			}

			return result;
		}

		/// <summary>
		/// Returns null when the GET throws, and Read treats that null as a directory.
		/// </summary>
		private IStreamContent OpenRelative(string[] path)
		{
			IStreamContent result = null;
			string requestPath = path.ToPath();

			// The response is copied into memory so the content outlives the disposed response
			// stream.
			var data = new MemoryStream();
			try {
				DAVHeadInfo head;
				using(Stream stream = this.Client.Get(requestPath, out head)) {
					stream.CopyTo(data);
				}

				result = new AdHocStreamContent(data, true);

				this.Trace($"OpenRelative({requestPath}) -> {head.ContentType}: {data.Length} bytes");
			} catch(Exception e) {
				this.Trace($"OpenRelative({requestPath}) -> error: {e.Message}");
			}

			return result;
		}
	}
}
