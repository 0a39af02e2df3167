/*
 * Extension methods on IInstructionContext that choose repositories, open files through a
 * projector, and render shell status and results as text. Most printers walk a collection and send
 * one fixed-width, pipe-separated line per item through ic.Print, each line starting with a code
 * such as D4831-08. The mount table and publication record printers gather their lines in a
 * StringBuilder and print them once. Some printers first fetch more detail from the manifest cache
 * or the trust store in ic.Collections, and skip the item or print substitute text when that
 * lookup yields nothing. Repository selection uses an explicit non-empty list when one is given
 * and otherwise falls back to the context's focus repository.
 */
using Common;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Replication.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Model;
using DORLERIA.Shell.Data;
using Communication.Client.WebSocket.MIF;
using Security.Context;
using System.Runtime;
using System.Text;
using DRATAVEL.Data;

namespace DORLERIA.Shell
{
    public static class InstructionContextExtensions
    {
        /// <summary> Returns the managed manifest entry of a publication header. </summary>
        public static async Task<Manifest.IManifestEntry> GetManifestEntry(this IInstructionContext ic, PublicationManifestHeader ph)
            => await ic.Collections.ManifestCache.GetEntry(new[] { "~", ph.ContentKey.ToBase32() });

        /// <summary>
        /// The projector is chosen by whether the path spec is local. By default the call opens an
        /// existing file read-only.
        /// </summary>
        public static Stream OpenFile(this IInstructionContext ic, PathSpecModel pathspec, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read)
            => ic.GetProjector(pathspec.IsLocal, false).OpenFile(pathspec.PathString, mode, access);

        /// <summary>
        /// Ignores the context and returns every repository the shared RepositoryManager instance
        /// reports.
        /// </summary>
        public static IEnumerable<IRepositoryLocator> GetSearchRepositories(this IInstructionContext ic)
            => RepositoryManager.Instance.GetRepositories();

        /// <summary>
        /// OfType drops a null result from GetRepository, so the list holds either the focus
        /// repository or nothing.
        /// </summary>
        public static IEnumerable<IRepositoryLocator> GetDefaultRepositories(this IInstructionContext ic)
            => new[] { ic.GetRepository() }.OfType<IRepositoryLocator>().ToList();

        /// <summary> Retrieves repository list as enumerable when search repositories are not specified. </summary>
        public static IEnumerable<IRepositoryLocator> GetRepositories(this IInstructionContext ic, IEnumerable<IRepositoryLocator> repositories, bool required = false, bool usedefault = true)
            => repositories != null && repositories.Any() ? repositories : usedefault ? ic.GetRepository(null, required) is IRepositoryLocator r ? new[] { r } : new IRepositoryLocator[] { } : new IRepositoryLocator[] { };

        public static void PrintRepositoryStatus(this IInstructionContext ic, IEnumerable<RepositorySessionStatus> sessions)
        {
            // The focus repository is looked up once, without requiring it, so a missing focus
            // repository does not stop the listing.
            var focusrepo = ic.GetRepository(null, false);
            foreach (var s in sessions)
            {
                var focus = s.Location == focusrepo?.Location ? true : false;
                var line = new StringBuilder();
                line.Append("D4831-08: (");
                // Status marker: '*' means connected and the focus repository, 'x' means connected
                // to another repository, and 'o' means not connected. Focus only matters when the
                // session is connected.
                line.Append(s.IsConnected ? focus ? "*" : "x" : "o");
                // '$' marks a repository that accepts client certificates; otherwise a blank keeps
                // the column aligned.
                line.Append(s.AcceptsClientCertificates ? "$" : " ");
                line.Append(") ");
                // Host names shorter than 30 characters are padded. Longer names are not cut, so
                // the later columns shift right.
                line.Append(s.HostName.PadRight(30));
                line.AppendFormat("|{0,-12}", s.ServerVersion );
                line.Append("|" + s.DisplayName);
                ic.Print(line.ToString());
            }
        }

        /// <summary>
        /// Works like the session overload but is driven by monitor status. It adds the numeric
        /// manifest status and can dump certificate and manifest details.
        /// </summary>
        public static void PrintRepositoryStatus(this IInstructionContext ic, IEnumerable<RepositoryMonitorStatus> slist, bool showmanifest = false)
        {
            var focusrepo = ic.GetRepository(null, false);
            foreach (var ms in slist)
            {
                var focus = ms.Location == focusrepo?.Location ? true : false;
                // A monitor with no session is printed from a fresh RepositorySessionStatus so the
                // line can still be built.
                var s = ms.Session ?? new RepositorySessionStatus();
                var line = new StringBuilder();
                var location = s.Location;
                line.Append("D4807-02: (");
                line.Append(s.IsConnected ? focus ? "*" : "x" : "o");
                line.Append(s.AcceptsClientCertificates ? "$" : " ");
                // The manifest status enum is written as its integer value, so a value of 2 prints
                // '2' just before the closing parenthesis.
                line.Append((int)ms.ManifestStatus);
                line.Append(") ");
                line.Append(ms.HostName.PadRight(30));
                if( s.IsConnected )
                {
                    line.AppendFormat("|{0,-12}", s.ServerVersion);
                    line.AppendFormat("|{0,-5}", s.EndpointProtocol);
                    line.AppendFormat("|{0,-36}", ms.DisplayName);
                    line.AppendFormat("|{0,-8}", s.GeneralAccess);
                    line.AppendFormat("|{0}", s.UserName);
                }
                else
                {
                    // A disconnected row shows only the connect error message, or nothing after
                    // the bar when there was no error.
                    line.AppendFormat("|{0}", ms.ConnectError?.Message);
                }

                // Disconnected rows are printed with warning severity.
                ic.Print(line.ToString(), (s.IsConnected ? LogSeverity.unspecified : LogSeverity.warning));

                // Details need showmanifest and a session host name. The trust lookup below uses
                // the location read from the session earlier.
                if( showmanifest 
                 && s.HostName != null)
                {
                    ic.Print(s.ToDebugString());
                    // TryParseCertificate returns null for missing or unreadable certificate
                    // bytes, so this block is skipped instead of failing the listing.
                    if (ic.TryParseCertificate(s.Certificate) is ISecurityContext cred
                        && cred.GetX509CertificateCollection() is not null)
                    {
                        var cert = cred.GetX509Certificate2();
                        if (cert != null)
                        {
                            ic.Print(new { cred.UserName, cert.Subject, cert.SerialNumber, CertHash = cert.GetCertHashString(), KeyAlgorithm = cert.GetKeyAlgorithm(), cred.IsTrustedName }.ToDebugString());
                            ic.Print("D5072-23: repository certificate chain:");
                            ic.Print(cred.GetX509CertificateCollection().ToDebugString());
                        }
                    }

                    // .Result blocks until the asynchronous trust lookup finishes, because this
                    // method is synchronous.
                    if (ic.Collections.Trust.Lookup(location, TrustRelation.Repository).Result is Manifest.IManifestEntry rme
                        && rme.Manifest is IPublicationManifest rm)
                    {
                        ic.Print("D5072-24: repository manifest:");
                        ic.Print(rm.ToDebugString());
                    }
                }
            }
        }

        public static void PrintRepositorySettings(this IInstructionContext ic, IEnumerable<RepositorySettings> settings)
        {
            foreach (var rs in settings)
            {
                var line = new StringBuilder();
                line.Append("D4981-08: ");
                line.AppendFormat("{0,-50}", rs.Location);
                // 'W' marks a writable repository and 'R' a read-only one; the location before it
                // is left-aligned in 50 characters.
                line.AppendFormat("|{0}", rs.CanWrite ? "W" : "R");
                line.AppendFormat("|{0,5}", rs.SearchPriority);
                // Search features are printed in hexadecimal, right-aligned in five characters, so
                // 255 prints as '   FF'.
                line.AppendFormat("|{0,5:X}", rs.SearchFeatures);
                line.AppendFormat("|{0}", rs.StorageKey?.To7String());
                ic.Print(line.ToString());
            }
        }

        /// <summary>
        /// Loads a security context from the encoded certificate through ic.Certificates. It
        /// returns null when the bytes are null, or when loading throws, in which case the
        /// exception is logged as a warning.
        /// </summary>
        static ISecurityContext TryParseCertificate(this IInstructionContext ic, byte[] encoded)
        {
            ISecurityContext cred = null;

            if (encoded != null )
            {
                try
                {
                    using (var ms = new MemoryStream(encoded))
                    {
                        cred = ic.Certificates.LoadCertificate(ms);
                    }
                }
                catch(Exception ex)
                {
                    Log.CreateWarning()
                        .WithHeader("E5014-05: certificate loading failed: " + ex.Message)
                        .WithExceptionData(ex)
                        .Submit();
                }
            }

            return cred;
        }

        public static void PrintPublicationResults(this IInstructionContext ic, PublicationResultCollection prcol)
        {
            PrintPublicationResults(ic, prcol.Results);
            // A null notification list is treated as empty. Each announcement's results are
            // indented four spaces under its own header line, which is indented two.
            foreach( var n in prcol.Notifications ?? Enumerable.Empty<AnnouncementResult>())
            {
                ic.Print("  D5104-12: announcement " + n.PublicationIdentifier.Quote() + " result:");
                PrintPublicationResults(ic, n.Results, prefix: "    ");
            }
        }

        public static void PrintPublicationResults(this IInstructionContext ic, IEnumerable<PublicationResult> prlist, string prefix = null)
        {
            // A null prefix becomes empty, so each line then starts with just its code.
            prefix = prefix ?? string.Empty;
            foreach (var prl in prlist)
            {
                ic.Print(string.Format(prefix + "D4523-01: {0}|{1}|{2}", prl.ContentKey.To20String(), prl.ContentType, prl.Index));
                foreach (var prp in prl.Bindings)
                {
                    // Disposition is padded to 17 characters and the time uses the 'u' sortable
                    // format. The last column is the repository URI combined with the anchor key.
                    ic.Print(string.Format(prefix + "D4523-02: {0}|{1}|{2}", prp.Disposition.ToString().PadRight(17), prp.PublicationTime.ToString("u"), prp.RepositoryURI.Combine(prp.AnchorKey.To20String())));
                }
                // A null signature list is treated as empty.
                foreach (var prs in prl.Signatures ?? new List<PublicationSignature>())
                {
                    ic.Print(string.Format(prefix + " D4523-03: {0}|{1}", prs.Disposition.ToString(), prs.UserName));
                }
            }
        }

        public static void PrintPublicationRecord(this IInstructionContext ic, PublicationStatusRecord psr)
        {
            var line = new StringBuilder();
            // Header, references and history are gathered into one multi-line string, so the
            // record prints in one call. Times are shown to the minute.
            line.AppendLine(string.Format("D5105-03: {0,-24}|{1:yyyy-MM-dd HH:mm}|{2}", psr.ManifestKind, psr.ModifiedTime, psr.PublicationIdentifier));
            foreach (var r in psr.References)
                line.AppendLine(string.Format("D5105-04: {0,-24}|{1}", r.Relation, r.PublicationIdentifier));
            foreach( var h in psr.History)
                line.AppendLine(string.Format("D5105-05: {0,-24}|{1:yyyy-MM-dd HH:mm}|{2}", h.EventKind, h.EventTime, h.Actor));

            ic.Print(line.ToString());
        }

        public static async Task PrintSearchResult(this IInstructionContext ic, PublicationSearchResult sresult, bool extended = false)
        {
            foreach (var header in sresult.Manifests)
            {
                // Headers whose manifest entry is missing, or is not a publication manifest, are
                // skipped without output.
                if(await ic.GetManifestEntry(header) is Manifest.IManifestEntry entry
                    && entry.Manifest is IPublicationManifest m)
                {
                    // The sender is the first signature's user name, or null when the header has
                    // no signatures.
                    var senderupn = header.Signatures.Select(s => s.UserName).FirstOrDefault();
                    // The publication key column is empty when that key is null.
                    ic.Print(string.Format("  D4523-09: {0,-20}|{1}|{2}|{3}|{4,-30}|{5,-30}", m.Template, header.ContentKey.To7String(), header.PublicationKey?.To7String(), header.PublicationTime.ToString("yyyy-MM-dd HH:mm"), m.DisplayName, senderupn));
                    if (extended)
                    {
                        ic.Print(m.ToDebugString());
                    }
                }
            }
        }

        public static void PrintCollectionStatus(this IInstructionContext ic, IEnumerable<CollectionMountStatus> slist)
        {
            foreach(var l in slist)
            {
                // Seven one-character flag columns come first (A, L, M, R, P, H, then W or R for
                // writability), followed by id, state, file name and collection URI.
                ic.Print(string.Format("  |{0}{1}{2}{3}{4}{5}{6}|{7,5}|{8,-10}|{9,-40}|{10,-36}",
                l.IsApplication ? "A" : " ",
                l.IsLocal ? "L" : " ",
                l.HasManifest ? "M" : " ",
                l.IsReplicated ? "R" : " ",
                l.IsPersistent ? "P" : " ",
                l.IsHidden ? "H" : " ",
                l.IsWritable ? "W" : "R",
                l.ID,
                l.State,
                l.FileName,
                l.CollectionURI));
            }
        }

        public static void PrintMountTable(this IInstructionContext ic, IEnumerable<MountTableRecord> mtab)
        {
            var sb = new StringBuilder();

            // Count() enumerates the records once before the loop walks them again.
            sb.AppendLine("D4940-01: mount table listing " + mtab.Count().ToString() + " record(s):");
            foreach( var mtr in mtab)
            {
                string location;
                string details = "(unspecified)";

                location = mtr.CollectionURI;
                // Location is cut to its first 30 characters to fit its column. For example, a
                // 45-character URI keeps characters 0 to 29.
                location = (30 < location.Length) ? location.Substring(0, 30) : location;
                // Mounting and Mounted rows show the mount path and Failed rows show the error
                // message. Any other state keeps '(unspecified)'.
                switch( mtr.MountState)
                {
                    case MountState.Mounting:
                    case MountState.Mounted:
                        details = mtr.MountPath ;
                        break;
                    case MountState.Failed:
                        details = mtr.ErrorMessage ;
                        break;
                }
                details = (30 < details.Length) ? details.Substring(0, 30) : details;

                // The last column is empty when the record has no repository list.
                sb.AppendFormat("D4939-02: {0,-30}|{1,-10}|{2,-12}|{3,-30}|{4}", location, mtr.MountMode, mtr.MountState, details, mtr.Repositories?.ToSeparatorList());
                sb.AppendLine();
            }

            ic.Print(sb.ToString());
        }

        public static void PrintReplicationStatus(this IInstructionContext ic, IEnumerable<CollectionReplicationStatus> rlist)
        {
            foreach( var rs in rlist)
            {
                // The count prints empty when Publications is null, and the next call then lists
                // no publishers.
                ic.Print(string.Format("  D4522-05: {0}|{1}", rs.Publications?.Count, rs.CollectionURI));
                PrintPublisherStatus(ic, rs.Publications);
            }
        }

        public static void PrintPublisherStatus(this IInstructionContext ic, IEnumerable<CollectionPublisherStatus> publications)
        {
            // A null list prints nothing. '·' marks an enabled publisher and '-' a disabled one;
            // both timestamps are printed to the second.
            foreach (var ps in publications ?? Enumerable.Empty<CollectionPublisherStatus>())
                ic.Print(string.Format("  D4522-06: {0}|{1,-10}|{2}|{3}|{4}", ps.IsEnabled ? "·" : "-", ps.State, ps.LastReplicatedRTS.ToString("yyyy-MM-dd HH:mm:ss"), ps.LastReceivedAT.ToString("yyyy-MM-dd HH:mm:ss"), ps.RepositoryURI));
        }

        public static void PrintUserStatus(this IInstructionContext ic, IEnumerable<UserStatus> slist, bool showmanifest = false, bool showcertificate = false)
        {
            foreach (var l in slist)
            {
                // The first position is '$' when the user has a private key and the second is '@'
                // for the default user; '-' fills either position otherwise. For example, a
                // default user with no key gives '-@'.
                var sec = (l.HasPrivateKey ? "$" : "-") + (l.IsDefault ? "@" : "-");
                ic.Print(string.Format("  |{0}|{1,-30}|{2}|{3}", sec, l.DisplayName ?? "(unavailable)", l.KeyIdentifier?.To20String(), l.UserName));

                if( showcertificate)
                {
                    if(l.Credential is ISecurityContext pfxc)
                    {
                        ic.Print(pfxc.ToDebugString());
                    }
                }
                if (showmanifest)
                {
                    // Uses the synchronous TryLookup; the message printer awaits Lookup instead.
                    if (ic.Collections.Trust.TryLookup(l.UserName) is Manifest.IManifestEntry mentry
                        && mentry.Manifest is IPublicationManifest m)
                    {
                        ic.Print(m.ToDebugString());
                    }
                }
            }
        }

        public static async Task PrintMessages(this IInstructionContext ic, MessageResultCollection mcol, bool showmanifest = false)
        {
            foreach (var mresult in mcol.Messages)
            {
                var senderupn = mresult.SignerUserName;
                // Fetches the message's own manifest from the manifest cache by content key.
                var mentry = await ic.Collections.ManifestCache.GetSearchEntry(mresult.ContentKey);
                Manifest.IManifestEntry sentry;
                // A failing signer lookup is logged as a warning and treated as no entry, so one
                // bad signer does not stop the listing.
                try
                {
                    sentry = await ic.Collections.Trust.Lookup(senderupn, TrustRelation.User);
                }
                catch (Exception ex)
                {
                    // The exception returned by PruneToSignificant is the one whose type and
                    // message go into the log header.
                    ex = ex.PruneToSignificant();
                    Log.CreateWarning()
                        .WithHeader("W4531-03: signer " + senderupn.Quote() + " lookup failed [" + ex.GetType().Name + "]: " + ex.Message)
                        .WithData(ex)
                        .Submit();
                    sentry = null;
                }
                // When the signer manifest is unavailable, the last column instead names the
                // quoted signer.
                ic.Print(string.Format("  |{0}|{1,8}|{2,-30}|{3}", mresult.ContentKey.To7String(), mresult.PublicationKey?.To7String(), mentry.Manifest?.DisplayName, sentry?.Manifest?.DisplayName ?? "(user " + senderupn.Quote() + " manifest unavailable)"));
                if (showmanifest
                    && mentry.Manifest != null)
                {
                    ic.Print(mentry.Manifest.ToDebugString());
                }
            }
        }

        public static void PrintChangeSet(this IInstructionContext ic, ChangeSet cset)
        {
            // Starts the recursive walk at depth 0, so top-level elements get no indent.
            PrintChangeContainer(ic, cset, 0);
        }

        public static void PrintWebSocketClientMD(this IInstructionContext ic, IEnumerable<WebSocketClientMD> enumerable)
        {
            ic.Print("  D4557-03: web-socket pool status:");
            foreach (var d in enumerable)
            {
                ic.Print(string.Format("  D4557-04: {0,-10}|{1}", d.Disposition, d.Location));
            }
        }

        public static void PrintLockEntries(this IInstructionContext ic, IEnumerable<ILockEntry> entries)
        {
            ic.Print("  D4609-31: workspace lock status:");
            foreach(var e in entries)
            {
                ic.Print($"  D4609-32: {e.Path}");
            }
        }
        public static void PrintPolicies(this IInstructionContext ic, ISecurityContext actor, IEnumerable<RetentionPolicyStatus> policies)
        {
            ic.Print("  D4740-01: user " + actor.UserName.Quote() + " policy listing:");
            foreach (var p in policies)
            {
                ic.Print(string.Format("  D4740-02:{0}|{1,10}|{2,-16}|{3}", p.PolicyKey.To7String(), p.BytesActive, p.StorageGroup, p.Origin));
            }
        }

        static void PrintChangeContainer(IInstructionContext ic, IChangeContainer c, int depth)
        {
            // Each depth level adds one space of indent, so depth 2 puts two spaces before the
            // name.
            var prefix = new string(' ', depth);
            foreach (var t in c.Elements)
            {
                var sc = t.Content as IStreamContent;
                // The size column is blank when the content is not stream content or has no size.
                ic.Print(string.Format("{0,-40}|{1,-10}|{2,10}|{3}", prefix + t.Name, t.Kind, sc?.FileSize?.ToString() ?? "", t.R.Author));
                // A container element's children are printed one level deeper before the next
                // sibling is printed.
                if (t.Kind.IsContainer())
                    PrintChangeContainer(ic, t, depth + 1);
            }
        }
    }
}
