namespace System.Web
{
    /// <summary>
    /// The definition of System.Web.HttpCookie, for cores which don't have web components.
    /// </summary>
    public class HttpCookie
    {
        public string Name { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// The default value marks a session cookie, which is sent without an expiry.
        /// </summary>
        public DateTime Expires { get; set; }

        public string Path { get; set; }

        public bool HttpOnly { get; set; }

        public HttpCookie(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
