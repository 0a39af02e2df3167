/*
 * Retrieves issuer certificates for a certificate from the download locations it advertises.
 * FetchIssuers downloads each location in turn, blocking on the async download. It keeps only
 * certificates whose subject name equals the certificate's issuer name. Mismatches and failures
 * are logged as warnings and skipped, so one bad location does not stop the rest. Results are
 * deduplicated with CertificateComparer and keep first-seen order.
 */
using Common;
using Common.Collections;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

internal class AiaFetcher
{
    protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
    {
        if (condition)
        {
            Log.Create(severity)
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data)
                .Submit();
        }
    }

    protected void Warning(string message, params object[] data)
    {
        Trace(true, LogSeverity.warning, message, data);
    }

    private void TraceIssuerCertRetrieved(X509Certificate2 issuercert, string uri)
    {
        Trace(true, LogSeverity.debug,
            "M5071-11: AIA retrieved certificate " + issuercert.GetTruncatedSubjectName(40).Quote() + " from " + uri.Quote() + ".",
                issuercert.GetCertHashString().WithAlt(issuercert.Issuer.Quote()).ToDebugString());
    }

    public IEnumerable<X509Certificate2> FetchIssuers(X509Certificate2 cert, ChainPolicy policy)
    {
        var result = new OrderedSet<X509Certificate2>(new CertificateComparer());
        // ToList materialises the locations once, and an empty list yields an empty result.
        var locations = cert.GetAIALocations(null).ToList();

        if (locations.Any())
        {
            foreach (var location in locations)
            {
                try
                {
                    // Blocking on .Result wraps any failure from the download in an
                    // AggregateException, which the catch below logs together with the location.
                    var issuercert = DownloadIssuerCertificate(location).Result;

                    if (issuercert is not null)
                    {
                        // Compares distinguished names rather than trusting the location, so a
                        // certificate served for a different issuer is not added.
                        if (DistinguishedNameComparer.AreEqual(cert.IssuerName, issuercert.SubjectName))
                        {
                            TraceIssuerCertRetrieved(issuercert, location);

                            result.Add(issuercert);
                        }
                        else
                        {
                            Warning(
                                $"W5071-07: AIA certificate returned from {location.Quote()} did not match issuer-name.");
                        }
                    }

                }
                catch (Exception e)
                {
                    Warning("W5071-10: certificate download from " + location.Quote() + " failed:",
                        location,
                        e);
                }
            }
        }

        return result;
    }

    public async Task<X509Certificate2?> DownloadIssuerCertificate(string location)
    {
        // Each download creates its own HttpClient, and the using block disposes it after the body
        // has been read.
        using (var client = new HttpClient())
        {
            var response = await client.GetAsync(location);

            // A non-success HTTP status throws here, and the X509Certificate2 constructor throws
            // on bytes it cannot parse, so callers see both as exceptions.
            response.EnsureSuccessStatusCode();

            return new X509Certificate2(await response.Content.ReadAsByteArrayAsync());
        }
    }
}
