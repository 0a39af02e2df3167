using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Security;
using Common;
using Security.Context;
using System.Xml;

namespace DORLERIA.Collections;

    /// <summary>
    /// When new collections are created, this class is used to identify the
    /// fundamental file system structure that DORLERIA needs to operate.
    /// </summary>
    public class InventoryInstaller
    {
        #region Properties
        /// <summary>
        /// The file system that will be mapped with the fundamental artifacts.
        /// </summary>
        public IFileSystemProjector FS { get; }
        #endregion

        #region Construction
        public InventoryInstaller(IFileSystemProjector fs)
        {
            // A null file system is rejected up front, since every method writes through it.
            FS = fs ?? throw new ArgumentNullException(nameof(fs));
        }

        public override string ToString()
        {
            return GetType().Name;
        }
        #endregion

        #region Diagnostics
        /// <summary>
        /// Identifies whether tracing at this level is enabled.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAInventoryVerboseTraceFlag)) ||
            ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceVerboseTraceFlag));

        /// <summary>
        /// Issue a debug message when the condition is identified as true.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Trace(condition, LogSeverity.debug, message, data);
            }
        }

        /// <summary>
        /// Issue a conditional message with data.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="severity"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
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

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }
        #endregion

        #region Methods
        public void RegisterDefaultGroups()
        {
            string[] required = new[]
            {
                "anonymous",
                "public",
            };

            ChangeSet cset = ChangeSetFactory.CreateChangeSet();
            foreach (string gn in required)
            {
                RegisterDefaultGroup(cset, gn);
            }

            // Nothing is written when every default group already exists.
            if (!cset.IsEmpty)
            {
                FS.IO.Write(cset);
            }
        }

        public void Register(ISecurityContext security)
        {
            Trace(Verbose, $"R4922-11: register security {security.UserName.Quote()}...");

            // The user name that we wish to introduce to either GIT or the stream.
            string userName = security.UserName!;

            // The path where the user contact information can be found.
            string installpath = $"contacts/{userName}";

            // Form the path to the certificate for the user.
            string cp = $"{installpath}/certificate.cer";

            // Retrieve the correct manifest for the user
            string mp = $"{installpath}/manifest.xml";

            // Retrieve the current encoded certificate.
            byte[] cert = security.GetEncodedCertificate();

            // Unless we have installed the certificate for this user,
            // install this new certificate now.
            bool overwrite;

            // If we have not installed the contact information,
            // overwrite.
            if (!FS.IO.Exists(installpath))
            {
                overwrite = true;
            }
            // Retrieve the existing file and compare it to the
            // new certificate.
            else if (FS.IO.GetStats(cp) is { } stats
                && stats.Kind == Template.file
                && stats.Content is IStreamContent content)
            {
                overwrite = ByteArrayComparer.CompareS(cert.ToSHA256(), content.OriginalDigest) != 0;
            }
            else
            {
                overwrite = true;
            }

            // If we must overwrite the certificate, do so now.
            if (overwrite)
            {
                // Open the target certificate storage.
                Trace(Verbose, $"M4378-14: inventory write {cp.Quote()} ...");
                using Stream cs = FS.OpenFile(cp,
                    FileMode.Create, FileAccess.ReadWrite);

                cs.Write(cert);
            }

            // If the manifest is not installed for this user, do so now.
            if (!FS.IO.Exists(mp))
            {
                Trace(Verbose, $"M4441-14: inventory write {mp.Quote()} ...");
                using Stream ss = FS.OpenFile(mp,
                    FileMode.Create, FileAccess.ReadWrite);

                GenerateDefaultUserManifest(ss, security);
            }
        }

        /// <summary>
        /// Write the default manifest describing the user to the supplied stream.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="security"></param>
        private void GenerateDefaultUserManifest(Stream s, ISecurityContext security)
        {
            using XmlWriter wtr = XmlWriter.Create(s, new()
            {
                Indent = true,
            });
            // No end element is written; the writer is relied on to close the open element when it
            // is disposed.
            wtr.WriteStartElement("UserManifest", "quasadex:schema:manifest");
            wtr.WriteElementString("UPN", security.UserName);
            wtr.WriteElementString("CommonName", security.CommonName);
        }

        private void RegisterDefaultGroup(ChangeSet cset, string name)
        {
            // Added the built-in user "group".
            if (!FS.IO.Exists(["contacts", name, "manifest.xml"]))
            {
                // Form the path to the fundamental group file.
                string[] p = ["contacts", name, "manifest.xml"];

                // Introduce building of the built-in anonymous group.
                MemoryStream ms = new();

                // CloseOutput is false so the memory stream stays open after the writer is
                // disposed and can be handed to the stream content.
                using (XmlWriter xw = XmlWriter.Create(ms, new()
                {
                    Indent = true,
                    CloseOutput = false
                }))
                {
                    // Name the root element.
                    xw.WriteStartElement("GroupManifest");

                    // Add the group URI.
                    xw.WriteElementString("GroupURI", "quasadex:group:built-in:" + name);

                    // Add the name of this group.
                    xw.WriteElementString("CommonName", name);

                    // Close the main element.
                    xw.WriteEndElement();
                }

                // Create the file that we will add to the change view.
                IStreamContent fc = new AdHocStreamContent(ms, true);

                // Add this new group mapper for the built-in group.
                Change mc;
                // The file is named "manifest.xml" and placed under the first two segments, for
                // example "contacts/public/manifest.xml".
                cset.AddElement(mc = ChangeSetFactory.File("manifest.xml", fc).PrependPath(p.Take(2), Template.invalid));
            }
        }
        #endregion
    }
