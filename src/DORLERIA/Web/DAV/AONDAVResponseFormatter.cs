using Common;
using Communication.Interfaces;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DORLERIA.Web.DAV
{
#pragma warning disable CS8625
	[ObjectFactoryAttribute(100)]
	internal class AONDAVResponseFormatter : IHttpResponseFormatter
	{
		public AONDAVResponseFormatter()
		{
		}

		#region IHttpResponseFormatter Members

		public string Title { get; set; }
		public bool NoDefaultLinks { get; set; }

		public void AddLink(string rel, string uri)
		{
		}

		public void AddMeta(string name, string content)
		{
		}

		public void AddScript(string uri)
		{
		}

		/// <summary>
		/// Renders a response as an HTML page read from the embedded AONDAVErrorPage.html resource.
		/// Each ${tag} placeholder is replaced with a fixed title, the HTML-encoded status text, or
		/// an encoded summary of the exception passed as the result.
		/// </summary>
		public void ResultToHttpResponse(Stream s, string status, object result)
		{
			// The as-cast turns a result that is not an exception into null instead of throwing.
			System.Exception error = result as System.Exception;

			string markup;
			using(StreamReader reader = new StreamReader(GetType().Assembly.GetResourceStream("AONDAVErrorPage.html"))) {
				markup = reader.ReadToEnd();
			}

			// Placeholders take the form ${title}, with letters only, matched case-insensitively
			// so ${Header} also resolves. Each match is handed to Replace.
			markup = Regex.Replace(
				markup,
				@"\$\{(?<tag>[a-z]+)}",
				delegate (Match m) {
					return Replace(m.Groups["tag"].Value, status, error);
				},
				RegexOptions.IgnoreCase
			);

			// Disposing the writer flushes the UTF-8 markup into s and, by StreamWriter's default,
			// also closes s, so the caller cannot write to it afterwards.
			using(var writer = new StreamWriter(s, Encoding.UTF8)) {
				writer.Write(markup);
			}
		}

		private string Replace(string tag, string status, System.Exception error)
		{
			// Tags are upper-cased so any casing accepted by the regex reaches the right case. An
			// unknown tag such as ${footer} becomes empty text.
			switch(tag.ToUpper())
			{
				case "TITLE":
					return "Request Failed - DORLERIA";
				case "HEADER":
					// Encoding keeps characters like <, > or & in the status from being read as
					// markup.
					return System.Net.WebUtility.HtmlEncode(status);
				case "MESSAGE":
					return System.Net.WebUtility.HtmlEncode(error.ToSummaryString());
				default:
					return string.Empty;
			}
		}

		#endregion
	}
#pragma warning restore CS8625
}
