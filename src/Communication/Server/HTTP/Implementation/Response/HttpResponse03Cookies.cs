/*
 * Collects the cookies set on a response and writes them out as header lines. SetCookie accepts a
 * cookie only while the state allows header writing, checked under StateLock, and otherwise
 * throws. OnComposeHeader is called from BuildHeader after the ordinary headers, and appends one
 * Set-Cookie line for each stored cookie.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Common;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Response {
    /// <summary>
    /// respond with cookies
    /// </summary>
    public abstract class HttpResponse03Cookies : HttpResponse02Header {

        /// <summary>
        /// cookie collection for this response
        /// </summary>
        private readonly HttpCookieCollection _cookies;

        /// <summary>
        /// create new instance
        /// </summary>
        public HttpResponse03Cookies() {
            _cookies = new HttpCookieCollection();
        }

        /// <summary>
        /// add cookie header to the response
        /// </summary>
        /// <param name="cookie"></param>
        public override void SetCookie(HttpCookie cookie) {
            lock (StateLock) {
                if (State is IAllowHeaderWriting) {
                    // A cookie whose name is already stored is replaced through Set instead of
                    // added again, so the header carries one Set-Cookie line per name and the last
                    // call wins.
                    if (_cookies.Get(cookie.Name) == null) {
                        _cookies.Add(cookie);
                    } else {
                        _cookies.Set(cookie);
                    }
                } else {
                    throw new InvalidOperationException("E2623-10: HTTP headers were already written.");
                }
            }
        }

        /// <summary>
        /// handle cookies
        /// </summary>
        protected override void OnComposeHeader(StringBuilder s) {
            base.OnComposeHeader(s);
            // The lock keeps the key walk from running while SetCookie changes the collection.
            lock (StateLock)
                foreach (var key in _cookies.Keys) {
                    var cookie = _cookies[(string) key];
                    // The line starts with Name=Value as stored, and the optional attributes are
                    // appended after it in a fixed order: Expires, Path, HttpOnly.
                    s.AppendFormat("Set-Cookie: {0}={1}", cookie.Name, cookie.Value);
                    // A default DateTime means no expiry was set, so Expires is left out and the
                    // browser treats it as a session cookie. Any other value is converted to UTC
                    // and written in RFC 1123 form ("r").
                    if (cookie.Expires != new DateTime())
                        s.AppendFormat("; Expires={0}", cookie.Expires.ToUniversalTime().ToString("r"));
                    if (!string.IsNullOrEmpty(cookie.Path))
                        s.AppendFormat("; Path={0}", cookie.Path);
                    if (cookie.HttpOnly)
                        s.Append("; HttpOnly");
                    // Each cookie line ends with CRLF, like the other header lines.
                    s.AppendFormat("\r\n");
                }
        }
    }

} // namespace Communication.Server.HTTP.Implementation.Response
