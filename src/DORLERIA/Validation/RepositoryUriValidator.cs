/*
 * Normalizes repository addresses into absolute URI strings. "." stands for the local repository,
 * and a bare host name is shorthand for an HTTPS endpoint on port 4712. Plain http is rejected
 * unless the shared static EnableUnsecureURLs flag is set, and changing that flag affects every
 * later call. IsRemoteRepository and ParseRepositoryURILists both pass their input through
 * NormalizeRepositoryURI, so they throw on the same bad input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using Common.Collections;

namespace DORLERIA.Validation
{
    public static class RepositoryUriValidator
    {
        public static bool EnableUnsecureURLs = false;

        public static String NormalizeRepositoryURI(String uri)
        {
            String result = null;

            // The comparison runs before trimming, so "." padded with spaces is not taken as the
            // local marker.
            if (string.Equals(".", uri))
            {
                // local substitution
                result = uri;
            }
            else if (!String.IsNullOrEmpty(uri))
            {
                // remove extraneous spaces.
                uri = uri.Trim();

                // we check whether the argument uri is an hostname.
                // if it is we enhance it by adding 'https://' and ':4712/' decoration.

                if (NameValidation.ValidateHostName(uri))
                {
                    uri = $"https://{uri}:4712/";
                }

                if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri url))
                {
                    throw new ArgumentException($"E4424-07: repository URI {uri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} not accepted.");
                }

                // if the url argument use http we verify if we have forbidden
                // http scheme

                if (url.Scheme == "http" && !EnableUnsecureURLs)
                {
                    // Only the exact scheme http is blocked; any other absolute scheme passes this
                    // check.
                    throw new NotSupportedException($"E5013-14: repository unsecure access prohibited.");
                }

                result = url.ToString();
            }

            return result;
        }
        public static bool IsRemoteRepository(string uri)
        {
            // Null or empty input normalizes to null and counts as not remote, while malformed
            // input throws instead of returning false.
            uri = NormalizeRepositoryURI(uri);
            if (uri == null)
                return false;
            return !string.Equals(".", uri);
        }

        public static String[] ParseRepositoryURILists(params String[] arguments)
        {
            OrderedSet<string> result = new OrderedSet<string>();

            // Each argument may hold several URIs separated by semicolons, commas or spaces. Empty
            // pieces are dropped, and each remaining piece is normalized, so one bad entry makes
            // the whole call throw.
            foreach (String argument in arguments.Where(e => !String.IsNullOrWhiteSpace(e)))
            {
                result.AddRange(argument
                                    .Split(";, ".ToCharArray())
                                    .Select(e => e.Trim())
                                    .Where(e => e.Length > 0)
                                    .Select(e => NormalizeRepositoryURI(e))
                                    .ToArray()
                                );
            }

            return result.ToArray();
        }
    }
}
