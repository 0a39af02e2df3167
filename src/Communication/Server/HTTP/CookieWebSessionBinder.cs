using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Web;
using Common;
using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP
{
	/// <summary>
	/// Utility for ensuring browsers support cookies. 
	/// If 3rd party cookie issue exists then we get cookies only from other domains. 
	/// We need to determine the problem before trying to set our own session cookie. 
	/// After test redirect to remove test cookie is done. 
	/// </summary>
	internal class CookieWebSessionBinder : ICookieWebSessionBinder
	{
		protected HttpContextBase Context { get; }
		protected IWebSessionManager Manager { get; }
		protected BinderState State { get; private set; }

		private NameValueCollection _qs;
		private int _id;
		
		public const string CookieIdentifier = "quasadex";
		public const string VerificationParameter1 = "__vc";
		public const string VerificationParameter2 = "__verifycookiesupport";

		/// <summary>
		/// Creation time of this binder in base 36. It is put in the redirect URL and must come
		/// back within 10 seconds to count as valid.
		/// </summary>
		public string VerificationValue1 = DateTimeEncoding.EncodeBase36(UniqueTimeSource.GetUniqueTime());
		private static int _seed;

		/// <summary>
		/// Requires an IWebSessionManager from the provider and a non-null context. _id is a
		/// process-wide sequence used only in ToString.
		/// </summary>
		public CookieWebSessionBinder(HttpContextBase context, IServiceProvider sp)
		{
			if(!sp.TryGetService(out IWebSessionManager sm))
			{
				throw new ArgumentException("E2861-02: ["+nameof(CookieWebSessionBinder)+"] requires a " +
					"["+nameof(IWebSessionManager)+"] which was not found on the given [" + sp + "].");
			}
			Manager = sm;
			Context = context ?? throw new ArgumentNullException();
			_id = Interlocked.Increment(ref _seed);
		}
		public override string ToString()
		{
			return GetType().Name+"("+_id+")";
		}
		[System.Diagnostics.Conditional("VERBOSE")]
		protected void Trace(string message)
		{
			Log.Network("[{0,-30}] {1}",this,message);
		}
		/// <summary>
		/// Attempts to determine and allocate browser session. If cookie based session management
		/// is not possible null is returned with false.
		/// </summary>
		public bool TryGetSession(out IWebBrowserSession session)
		{
			bool result;
			var hr = Context.Request;
			
			// State is reset on every call, so nothing from an earlier request carries over.
			State = new Initial();
			_qs = hr.QueryString;
			session = null;

			// Find "QUASADEX" cookie.
			var ci  = hr.Cookies[CookieIdentifier];
			var cv = ci?.Value;
			// A blank or whitespace cookie counts as absent. The value is trimmed before lookup.
			cv = string.IsNullOrWhiteSpace(cv) ? null : cv.Trim();

			if (cv != null)
			{   // We have the session cookie id from the client.
				SetState(new IdentifierPresent());
				session = Manager.Lookup(cv);
				// A known but inactive session is handled like a missing cookie, so it goes
				// through cookie verification again.
				if(session != null && session.IsActive)
				{	// We have ID in cookie and session exists; no more cookie checks
					// needed
					// --
					SetState(new SessionReady());
				}
				else
				{
					SetState(new CookieNotPresent());
				}
			}
			else
			{                    
				SetState(new CookieNotPresent());
			}

			if(State is CookieNotPresent)
			{	// Cookie session was not found.
				var test = hr.QueryString[VerificationParameter1];
				// We really should not allow session cookies if the condition below fails
				if(!string.IsNullOrWhiteSpace(test))
				{					
					SetState(new Parameter1Present());
					var utc = DateTimeEncoding.DecodeBase36(test);
					if (Math.Abs((DateTime.UtcNow - utc).TotalSeconds) < 10)
					{   // Allow ten seconds, single roundtrip shouldn't be any longer
						SetState(new Parameter1Valid());
						VerifyCookieSupport();
					}
					else
					{
						SetState(new CookieSupportExpired());
					}
				}
			}

			if(State is SessionReady)
			{	// The session is OK and can be used
				result = true;
			}
			else if(State is CookieSupportVerified)
			{   // We have totally empty state; client should he have
				// the valid cookies to establish new session.
				AllocateSessionAndRedirect();
				result = false;	// Exit event handler and let redirect happen.
			}
			else if(ShouldCheckCookieSupport(hr.HttpMethod))
			{
				if(State is Create)
				{	// No session whatsoever; we must try the cookie session 
					AllocateSessionAndRedirect();
					result = false;
				}
				else if(State is Validate)
				{	// We should not successfully create brand new session for any
					// client that should have valid cookies.
					// There can be two cases: cookieless GET or AUTH.
					RedirectToCheckCookieSupport();
					result = false;
				}
				else
				{
					throw new NotSupportedException("E2282-03: client "+Context.Request.UserAgent.Quote()+" does not seem to support cookies.");
				}
			}
			else
			{	// Meaning: post request or other method that should be
				// not cookie checked but must not be rejected either.
				// e.g. POST, AUTH
				// --
				session = AllocateSessionDirect();
				result = true;
			}
			return result;
		}

		private void SetState(BinderState snew)
		{
			if(!ReferenceEquals(State,snew))
			{
				State = snew;
			}
		}
		
		/// <summary>
		/// This is a hard problem. Some of the requests are not allowed to be
		/// denied; e.g. a request to confirm that browser supports cookies in first place.
		/// 1. It is not possible to determine 1st party vs 3rd party cookie from
		/// cookieless HTTP request. 
		/// <list type="bullet">
		/// <item>According to standards cookies should not be included unless sent
		/// to domain that originated cookie but in practice browser can send them.</item>
		/// <item>CORS settings may affect behavior; in some cases cookies are not sent
		/// on requests even if they would otherwise be acceptable.</item>
		/// <item>We can theoretically check origin; if origin header is not present
		/// then its 1st party domain request. If origin is present we can inspect same
		/// origin policy. In overall it gets rather complicated.</item>
		/// <item>Perhaps a better idea is just check python behavior and do something
		/// similar. There should be also settings.Request (GET/AUTH vs. POST)</item>
		/// </list>
		/// </summary>
		private bool ShouldCheckCookieSupport(string method)
		{
			// The method name is compared case-sensitively.
			if(method == "GET" || method == "AUTH")
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// The test cookie holds a fresh timestamp and is HttpOnly and Secure, so browsers send it
		/// back only over HTTPS. Existing query parameters are kept, and parameter 1 is added or
		/// replaced.
		/// </summary>
		private void RedirectToCheckCookieSupport()
		{			
			var hr = Context.Request;
			var rs = Context.Response;

			// NOTE: This might be improved in future web versions 
			// but at the moment there is no other way to really determine
			// if client supports or doesn't support cookies.
			NameValueCollection qs;
			HttpCookie test;

			var token = CreateVerificationValue2();
			test = new HttpCookie(VerificationParameter2,token);
			test.HttpOnly = true;
			test.Secure = true;
			rs.SetCookie(test);

			// Use redirection to try again.
			qs = new NameValueCollection(hr.QueryString);
			qs.Set(VerificationParameter1,VerificationValue1);
			Redirect(qs);
		}

		/// <summary>
		/// A missing test cookie gives CookiesNotSupported. A present cookie that is undecodable or
		/// older than 10 seconds gives CookieSupportExpired.
		/// </summary>
		private bool VerifyCookieSupport()
		{
			var rs = Context.Request;
			HttpCookie test;
			bool result = false;

			test = rs.Cookies[VerificationParameter2];

			if(test != null)
			{
				if(ValidateVerificationValue2(test.Value))
				{
					SetState(new CookieSupportVerified());
					result = true;
				}
				else
				{
					SetState(new CookieSupportExpired());
				}
			}
			else
			{
				SetState(new CookiesNotSupported());
			}
			return result;
		}
		/// <summary>
		/// The session cookie has no expiry, so it lasts for the browser session.
		/// </summary>
		private IWebBrowserSession AllocateSessionDirect()
		{
			// Allocate session and set the session cookie
			var session = Manager.CreateAnonymous(Context);
			
			var sid = new HttpCookie(CookieIdentifier,session.ID);
			sid.HttpOnly = true;
			Context.Response.SetCookie(sid);
			return session;
		}

		/// <summary>
		/// Order matters. The test cookie is cleared first with a past expiry so a leftover value
		/// cannot pass verification later. Then the session cookie is set. Then the browser is
		/// redirected without parameter 1.
		/// </summary>
		private void AllocateSessionAndRedirect()
		{
			var hr = Context.Request;
			var hs = Context.Response;

			// 1. Invalidate and remove cookie verification value. This step
			// is mandatory; client may have test=ok in cookies for some reason.
			var clear = new HttpCookie(VerificationParameter2);
			clear.HttpOnly = true;
			clear.Expires = DateTime.Now.AddDays(-1);  // -1 is remove
			clear.Secure = true;
			hs.SetCookie(clear);

			// 2. Create session after with next request assuming the session
			// has already cookies.
			AllocateSessionDirect();

			// 3. Remove cookie validation parameter from redirect so
			// browser URL is identical to one requested by client.
			var qs = new NameValueCollection(hr.QueryString);
			qs.Remove(VerificationParameter1);
			Redirect(qs);
		}
		private static string CreateVerificationValue2()
		{
			return DateTimeEncoding.EncodeBase36(UniqueTimeSource.GetUniqueTime());
		}
		/// <summary>
		/// Valid only while the decoded time plus 10 seconds is still in the future. Any decoding
		/// error counts as invalid.
		/// </summary>
		private bool ValidateVerificationValue2(string value)
		{
			try
			{
				var nat = DateTimeEncoding.DecodeBase36(value);
				return nat.AddSeconds(10) > DateTime.UtcNow;
			}
			catch(Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// Redirects the browser to the url initially called with
		/// alternative parameters.
		/// </summary>
		private void Redirect(NameValueCollection qs)
		{
			var r = Context.Response;
			var h = Context.Request.Headers["host"];
			var u = Context.Request.Url;
			var t = u.ToString().Split('?')
				.First();

			if(qs.Count > 0)
			{
				t += "?"+UriConverter.EncodeQueryString(qs);
			}

			r.StatusCode = 302;
			r.AddHeader("Location",t);
			if(ObjectFactory.TryCreateInstance(out ICORSWebHandlerSupport cs))
			{	// Attempts to include proper CORS headers  
				// as redirection includes a callback to browser
				cs.SetCORSResponseHeaders(null,Context);
			}
		}

		#region HttpSessionInit States
		/// <summary>
		/// States are tested only by type. Validate and Create group the states that lead to the
		/// same action.
		/// </summary>
		protected abstract class BinderState
		{
			public override string ToString()
			{
				return GetType().Name;
			}
		}
		/// <summary>Session or allocation failed; retry is possible.</summary>
		private abstract class Validate : BinderState {}
		/// <summary>Session is not found; allocation is possible.</summary>
		private abstract class Create : BinderState { }
		// Initial state
		private class Initial : BinderState {}
		// A quasadex has been given as cookie.
		private class IdentifierPresent : BinderState {}
		// Session was not resolved from quasadex.
		private class SessionNotFound : Create {}
		// Session resolved and cookies are supported
		private class SessionReady : BinderState {}
		// A verification parameter 1 has been given in URL
		private class Parameter1Present : BinderState {}
		// QUASADEX session was not present
		private class CookieNotPresent : Validate { }
		// Value of parameter one was valid
		private class Parameter1Valid : BinderState { }
		// Cookie support verified, we should create session
		// on first request unless it already exists.
		private class CookieSupportVerified : Create { }
		// There is no cookie support from the client
		private class CookiesNotSupported : BinderState { }
		// Cookie verification is expired; we should redirect 
		// again and try another time.
		private class CookieSupportExpired : Validate { }
		#endregion
	}
}
