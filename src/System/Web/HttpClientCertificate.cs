namespace System.Web
{
    /// <summary>
    /// The definition of System.Web.HttpClientCertificate, for cores which don't have web
    /// components; the server hands client certificates on through its TLS layer instead.
    /// </summary>
    public class HttpClientCertificate
    {
    }
}
