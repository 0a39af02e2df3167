using System.Collections.Specialized;

namespace System.Web
{
    /// <summary>
    /// The definition of System.Web.HttpCookieCollection, for cores which don't have web
    /// components: cookies by name, names compared without case.
    /// </summary>
    public sealed class HttpCookieCollection : NameObjectCollectionBase
    {
        public HttpCookie this[string name] => Get(name);

        /// <summary>
        /// Adds the cookie even when one of that name is already held.
        /// </summary>
        public void Add(HttpCookie cookie) => BaseAdd(cookie.Name, cookie);

        /// <summary>
        /// Replaces the first cookie of that name, or adds it.
        /// </summary>
        public void Set(HttpCookie cookie) => BaseSet(cookie.Name, cookie);

        public HttpCookie Get(string name) => (HttpCookie)BaseGet(name);
    }
}
