/*
 * Static helpers for the publication layer. GetSuperseeded compares earlier publication results
 * with newly published ones and yields what remains of the earlier ones: results with no matching
 * header pass through unchanged, and results with a matching header are reduced to the bindings
 * the new results do not cover. Other members derive identifiers and SHA-256 anchor keys from
 * fixed "quasadex:" URI patterns, and convert search records and manifest headers into
 * PublicationResult objects with one binding each. The rest map manifest kinds to content types
 * and copy manifest fields into report parameters.
 */
using DORLERIA;
using DORLERIA.Converters;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Streams;
using Common;
using Security.Context;
using Security.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DORLERIA.Publications
{
    public static class PublicationOperations
    {
        public static IEnumerable<PublicationResult> GetSuperseeded(IEnumerable<PublicationResult> previous, PublicationResult current)
        {
            return GetSuperseeded(previous, new[] { current });
        }

        /// <summary>
        /// Runs as a lazy iterator: nothing is compared until the caller enumerates it, and the
        /// published sequence is scanned again for each earlier result.
        /// </summary>
        public static IEnumerable<PublicationResult> GetSuperseeded(this IEnumerable<PublicationResult> previous, IEnumerable<PublicationResult> published)
        {
            foreach (var h in previous)
            {
                // Only the first published result with the same content key bytes, content type
                // and index is used.
                var m = (from q in published where MatchHeader(h, q) select q).FirstOrDefault();

                if (m != null)
                {
                    // The reduced copy keeps key, type and index but not signatures, and starts
                    // with null bindings.
                    PublicationResult o = new PublicationResult();
                    o.ContentKey = h.ContentKey;
                    o.ContentType = h.ContentType;
                    o.Index = h.Index;

                    foreach (var a in h.Bindings)
                    {
                        // An earlier binding survives only if no binding of the match has the same
                        // anchor key and repository URI.
                        if (!m.Bindings.Any(b => MatchBinding(b, a)))
                        {
                            o.Bindings = o.Bindings ?? new List<PublicationBinding>();
                            o.Bindings.Add(a);
                        }
                    }

                    // When every earlier binding is covered, Bindings stays null and the result is
                    // dropped. An earlier result bound to A and B, matched by one bound to A,
                    // yields a copy bound only to B.
                    if (o.Bindings != null)
                    {
                        yield return o;
                    }
                }
                else
                {
                    yield return h;
                }
            }
        }

        public static IEnumerable<PublicationResult> GetSuperseeded(PublicationSearchResult psr, PublicationResult result)
        {
            // A null search result converts to an empty list, so every previous result drops out
            // and nothing is yielded.
            return GetSuperseeded(PublicationOperations.ConvertSearchResult(psr), result);
        }

        public static IEnumerable<byte[]> GetRepositoryAnchors(IRepositoryLocator locator, byte[] storagekey = null)
        {
            string uri = locator.Location;

            // The loop over 1 to 3 only fixes the order: first the hash of the location, then the
            // storage anchor if a key was given, then the host anchor if a host name is found.
            foreach (int condition in Enumerable.Range(1, 3))
            {
                switch (condition)
                {
                    case 1:
                        yield return uri.ToSHA256();
                        break;
                    case 2:
                        if (storagekey != null)
                        {
                            yield return ("quasadex:repository:Storage:" + storagekey.ToBase32()).ToSHA256();
                        }
                        break;
                    case 3:
                        string host = UriDiscriminator.GetHostName(uri);
                        if (host != null)
                        {
                            yield return ("quasadex:repository:Host:" + host).ToSHA256();
                        }
                        break;
                }
            }
        }

        public static IEnumerable<string> GetUserManifestKeywords(ISecurityContext security)
        {
            yield return security.UserName;
        }

        public static string GetUserAnchorURI(string username, string anchorkind = null, string discriminator = null)
        {
            // With only a user name this gives "quasadex:certificate:alice".
            anchorkind = anchorkind ?? "certificate";

            // OfType drops null parts, so a null discriminator gives "quasadex:certificate:alice"
            // rather than a trailing separator.
            return new[] { "quasadex", anchorkind, username, discriminator }.OfType<string>().ToSeparatorList(":");
        }

        public static byte[] GetUserAnchorKey(string username, string anchorkind = null, string discriminator = null)
        {
            // The key is the SHA-256 digest of that URI, so the same user, kind and discriminator
            // always give the same key.
            return GetUserAnchorURI(username, anchorkind, discriminator).ToSHA256();
        }

        // ---

        public static IEnumerable<PublicationResult> ConvertSearchResult(this PublicationSearchResult sresult)
        {
            // A null search result or a null Publications list gives an empty list; otherwise the
            // converted results are materialized once with ToList.
            return sresult?.Publications?.Select(p => ConvertPublicationRecordToResult(sresult, p)).ToList() ?? (new List<PublicationResult>(0));
        }

        private static PublicationResult ConvertPublicationRecordToResult(PublicationSearchResult sresult, PublicationRecord p)
        {
            // Records from a search get a single binding marked Found, whereas headers converted
            // below get one marked Generated.
            PublicationBinding b = new PublicationBinding() { AnchorKey = p.AnchorKey, RepositoryURI = p.RepositoryLocation, Disposition = PublicationBindingDisposition.Found };
            return new PublicationResult { ContentKey = p.ContentKey, ContentType = p.ContentType, Index = p.ContentIndex, Bindings = new[] { b }.ToList(), Signatures = p.Signatures };
        }

        // ---

        public static string CreateRandomFileName()
        {
            // 16 bytes (128 bits) from a cryptographic random generator, written as Base32 for the
            // name.
            var bytes = new byte[16];
            RandomNumberGenerator.Create().GetBytes(bytes);
            return bytes.ToBase32();
        }

        // ---

        public static PublicationResult ConvertPublicationHeaderToResult(PublicationManifestHeader header, IRepositoryLocator repository)
        {
            // The binding takes its URI from the given repository's location, not from the header.
            PublicationResult r = new PublicationResult() { ContentKey = header.ContentKey, ContentType = header.Record.ContentType, Index = header.Record.ContentIndex, Bindings = new List<PublicationBinding>() };
            r.Bindings.Add(new PublicationBinding { AnchorKey = header.Record.AnchorKey, Disposition = PublicationBindingDisposition.Generated, RepositoryURI = repository.Location });
            return r;
        }

        // ---

        public static bool IsValidPublicationIdentifier(string argument)
        {
            // Requires a URI-style scheme (a letter, then letters, digits, '+', '.' or '-'), a
            // colon, and at least one non-whitespace character up to the end. "quasadex:x"
            // matches, while "1a:b" and "a b:c" do not. A null argument throws from Regex.IsMatch.
            return Regex.IsMatch(argument, @"^(?:[a-zA-Z][a-zA-Z0-9+.-]*:[^\s]+)$");
        }

        // ---

        public static bool IsPublished(this IPublicationManifest manifest)
        {
            // A null manifest or null repository list counts as not published.
            return manifest?.Repositories?.Any() == true;
        }

        // conv

        public static string BuildConversationURI(string discriminator, IEnumerable<string> upnlist)
        {
            // Removing duplicates and sorting with the invariant culture makes the URI independent
            // of order and repeats: ["bob","alice","bob"] becomes "alice:bob".
            string bareAuthorityNameList = upnlist.Distinct().OrderBy(e => e, System.StringComparer.InvariantCulture).ToSeparatorList(":");
            // The digest covers the discriminator and the sorted names joined with ':', so the
            // same participants and discriminator always give the same conversation URI.
            byte[] binary = new[] { discriminator, bareAuthorityNameList, }.ToSeparatorList(":").ToSHA256();
            string base32 = binary.ToBase32();

            return "quasadex:conversation:" + base32;
        }

        public static string BuildConversationMountPath(string colluri, ManifestKind kind = ManifestKind.Unspecified)
        {
            kind = (kind == ManifestKind.Unspecified) ? ManifestKind.ChatConversation : kind;
            // Checked after the kind is defaulted; a null collection URI throws
            // ArgumentNullException.
            colluri = colluri ?? throw new System.ArgumentNullException(nameof(colluri));

            byte[] binary = colluri.ToSHA256();
            string base32 = DigestFormatter.To20String(binary);

            // The mount path is the kind's default container path plus a short form of the SHA-256
            // digest of the collection URI.
            return PathBuilder.Combine(ManifestKindClassifier.GetDefaultContainerPath(kind), base32);
        }

        public static string CreateCollectionURI()
        {
            return "quasadex:collection:" + System.Guid.NewGuid().ToString("D");
        }

        public static string CreateCollectionURI(ManifestKind kind, string[] upnlist, string discriminator = null)
        {
            // Only ChatConversation gets a deterministic URI built from the participants; every
            // other kind gets a new random GUID URI and ignores upnlist and discriminator.
            string argument = (kind != ManifestKind.ChatConversation)
                    ? CreateCollectionURI()
                    : BuildConversationURI(discriminator, upnlist)
                    ;

            return argument;
        }

        // ---

        public static string GetChannelURI(this ChannelParameters cp)
        {
            // Defaults the anchor kind to "notification" and uses the queue identifier as the
            // discriminator, giving "quasadex:notification:<user>:<queue>".
            return GetUserAnchorURI(cp.Security.UserName, cp.AnchorKind ?? "notification", cp.QueueIdentifier);
        }

        // ---

        public static string CreatePublicationIdentifier(ManifestKind kind)
        {
            // An unspecified kind gives a "quasadex:publicationmanifest:" prefix; the kind name is
            // always lower-cased.
            kind = (kind != ManifestKind.Unspecified) ? kind : ManifestKind.PublicationManifest;
            // The GUID "D" format is 32 hex digits with hyphens, so each call gives a new
            // identifier.
            return "quasadex:" + kind.ToString().ToLower() + ":" + System.Guid.NewGuid().ToString("D");
        }

        public static string GetManifestRepositoryContentType(this ManifestKind kind)
        {
            // RepositoryManifest and Message have their own types; every other kind shares the
            // default.
            switch (kind)
            {
                case ManifestKind.RepositoryManifest:
                    return "x-application/pub-4504-17-repository";
                case ManifestKind.Message:
                    return "x-application/message-4530-05";

                default:
                    return "x-application/pub-4381-20-02";
            }
        }

        public static PublicationReportParameters GetReportParameters(this IPublicationManifest manifest, ISecurityContext actor = null)
        {
            // A null manifest gives null; otherwise the publication results are copied into a new
            // list.
            if (manifest != null)
            {
                return new PublicationReportParameters
                {
                    Actor = actor?.UserName,
                    Author = manifest.Author,
                    PublicationResults = manifest.Publications?.ToList(),
                    Timestamp = manifest.PublicationDate,
                    ManifestKind = manifest.Template,
                    DisplayName = manifest.DisplayName,
                    Description = manifest.Description,
                };
            }

            return null;
        }

        private static bool MatchBinding(PublicationBinding q, PublicationBinding p)
        {
            // Bindings match on equal anchor key bytes and an ordinal-equal repository URI.
            return ByteArrayComparer.CompareS(q.AnchorKey, p.AnchorKey) == 0
                && q.RepositoryURI == p.RepositoryURI
                ;
        }

        private static bool MatchHeader(PublicationResult q, PublicationResult p)
        {
            return ByteArrayComparer.CompareS(q.ContentKey, p.ContentKey) == 0
                && q.ContentType == p.ContentType
                && q.Index == p.Index
                ;
        }
    } // class
} // namespace
