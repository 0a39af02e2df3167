/*
 * Performs blocking HTTP exchanges through HttpWebRequest. A GET can hand back the open response
 * stream, a form post can return the whole body as bytes, and a JSON post can return the reply as
 * text. Every request is first shaped by CreateRequest, which applies the timeout, the user agent,
 * a cookie container from GetCookieContainer, redirect following and no proxy. Subclasses can
 * replace both of those hooks. ResponseContentType holds the content type of the latest OpenRead
 * or UploadValues call that got status 200.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Common;

namespace Communication.Client.HTTP;


/// <summary>
/// Adaptation of System.Net.WebClient ot communicaton internal
/// usage: Copies content to target streams and tracks the content type
/// of the response.
/// </summary>
public class WebClient
{
	/// <summary>
	/// Set only after a 200 response; a call that throws leaves the value from the previous call in
	/// place.
	/// </summary>
	public string ResponseContentType {
		get;protected set;
	}

	/// <summary>
	/// In seconds; CreateRequest multiplies by 1000, so the default of 15 becomes 15000 ms on the
	/// request.
	/// </summary>
	public double Timeout {
		get;set;
	}

	public string UserAgent {
		get;set;
	}

	public WebClient()
	{
		this.Timeout = 15;
	}

	protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(WebClient));

	public Stream OpenRead(Uri uri)
	{
		Stream result;

		var timer = Stopwatch.StartNew();

		var webResponse = (System.Net.HttpWebResponse) this.CreateRequest(uri).GetResponse();

		if (webResponse.StatusCode == System.Net.HttpStatusCode.OK) {
			this.ResponseContentType = webResponse.ContentType;
			result = webResponse.GetResponseStream();
		} else {
			throw new ApplicationException("E2310-05: WEB client unexpected status ("+webResponse.StatusCode.ToString()+").");
		}

		timer.Stop();

		// Logged when tracing is on or the call took over two seconds; the timing covers only
		// getting the response, not the caller reading the returned stream.
		if (this.Verbose ||  2 < timer.Elapsed.TotalSeconds) {
			Common.Log.CreateDebug().WithHeader("M3349-15: web client "+uri.Host.Quote()+" status "+webResponse.StatusCode.ToString()+" took "+timer.Elapsed.TotalSeconds.ToString("0.000")+"s.").WithData(uri.ToString()).Submit();
		}

		return result;
	}

	public byte[] UploadValues(Uri uri, NameValueCollection data)
	{
		byte[] result;
		var timer = Stopwatch.StartNew();

		var webrequest = this.CreateRequest(uri);

		webrequest.Method = "POST";
		webrequest.ContentType = "application/x-www-form-urlencoded";

		// The body must be written and its stream closed before GetResponse sends the request.
		using (var wrstream = webrequest.GetRequestStream()) {
			wrstream.Write(UriConverter.EncodeQueryString(data).ToUTF8());
		}

		using (var webresponse = (HttpWebResponse) webrequest.GetResponse()) {
			if (webresponse.StatusCode == HttpStatusCode.OK) {
				this.ResponseContentType = webresponse.ContentType;

				using (var strm = webresponse.GetResponseStream()) {
					using (var memstrm = new MemoryStream()) {
						// The body is buffered in full so the response can be disposed before
						// returning.
						strm.CopyTo(memstrm);

						result = memstrm.ToArray();
					}
				}
			} else {
				throw new ApplicationException("E2310-05: WEB client unexpected status ("+webresponse.StatusCode.ToString() +").");
			}

			timer.Stop();

			if (this.Verbose ||  2 < timer.Elapsed.TotalSeconds) {
				Common.Log.CreateDebug().WithHeader("M3349-15: web client "+uri.Host.Quote()+" status "+webresponse.StatusCode.ToString()+" took "+timer.Elapsed.TotalSeconds.ToString("0.000")+"s.").WithData(uri.ToString()).Submit();
			}
		}

		return result;
	}

	/// <summary>
	/// Returns the body of whatever response GetResponse yields; the response is disposed in
	/// finally even when writing or reading throws.
	/// </summary>
	public string TransactJson(Uri uri,string jsonin,string authorization = null)
	{
		string result;
		System.Net.HttpWebResponse response = null;

		try {
			var webrequest = this.CreateRequest(uri);

			webrequest.Method = "POST";

			if (authorization != null) {
				webrequest.Headers.Add("Authorization",authorization);
			}

			webrequest.ContentType = "application/json";

			using (var strm = new StreamWriter(webrequest.GetRequestStream(),System.Text.Encoding.UTF8)) {
				strm.Write(jsonin);
			}

			response = (System.Net.HttpWebResponse) webrequest.GetResponse();

			using (var rdr = new StreamReader(response.GetResponseStream(),System.Text.Encoding.UTF8)) {
				result = rdr.ReadToEnd();
			}
		} finally {
			response?.Dispose();
		}

		return result;
	}

	protected virtual System.Net.HttpWebRequest CreateRequest(Uri uri)
	{
		var result = WebRequestFactory.CreateHttpRequest(uri,this);

		result.CookieContainer = this.GetCookieContainer();
		result.AllowAutoRedirect = true;
		result.Timeout = (int)(this.Timeout*1000);
		// A null proxy makes the request connect directly instead of through any configured proxy.
		result.Proxy = null;

		if (this.UserAgent != null) {
			result.UserAgent = this.UserAgent;
		}

		return result;
	}

	/// <summary>
	/// By default each request gets a new container, so cookies do not carry over between calls
	/// unless a subclass returns a shared one.
	/// </summary>
	protected virtual CookieContainer GetCookieContainer()
	{
		return new CookieContainer();
	}
}
