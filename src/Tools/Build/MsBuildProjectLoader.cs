/*
 * Copies an MSBuild C/C++ project, and the files it references, from a URI into a local directory,
 * keeping their layout relative to the project's folder. The project XML is fetched and parsed
 * lazily on first use of DOM. Root is also lazy and is the folder of Source, so Source must be set
 * before Download. Download fetches every ClCompile and ClInclude item, then the project file
 * itself, then relative library paths from the linker's AdditionalDependencies. All requests share
 * one cookie container, and every target path is checked to stay inside Destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;

using Common;

namespace Tools.Build
{
    /// <summary>
    /// MS Build implementation for <see cref="ProjectLoader"/>.
    /// </summary>
    public class MsBuildProjectLoader : ProjectLoader
    {
        #region + Fields +
        /// <summary>
        /// Count of files written, reported in the trace at the end of Download.
        /// </summary>
        private int _filescopied;
        #endregion

        #region ~ Lazy ~
        private Lazy<MsBuildXmlDocument> _dom;
        private Lazy<Uri> _root;
        #endregion

        #region + MSBuild DOM + 
        /// <summary>
        /// This document loaded from the given source.
        /// </summary>
        public MsBuildXmlDocument DOM => _dom.Value;

        /// <summary>
        /// DOM <see cref="XmlNamespaceManager"/> for this document.
        /// </summary>
        public XmlNamespaceManager NSMGR => DOM.NSMGR;

        /// <summary>
        /// The source URI
        /// </summary>
        public Uri Source { get; set; }

        /// <summary>
        /// The destination.
        /// </summary>
        public string Destination { get; set; }
        #endregion

        // Cookie for HTTP requests.
        protected CookieContainer Cookies { get; }

        // Root location for this source.
        protected Uri Root => _root.Value;

        /// <summary>
        /// Library paths already fetched, compared case-insensitively, so a dependency listed in
        /// several configurations is downloaded only once.
        /// </summary>
        private readonly HashSet<string> _libraries =
            new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        public MsBuildProjectLoader()
        {
            Cookies = new CookieContainer();
            // Invalidate creates the lazy DOM and Root; they are evaluated on first access, not
            // here, so Source can still be assigned after construction.
            this.Invalidate();
        }

        /// <summary>
        /// Gets a value indicating whether [verbose].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [verbose]; otherwise, <c>false</c>.
        /// </value>
        protected bool Verbose =>
            ClassTrace.IsTraceEnabled(typeof(ProjectLoaderTraceFlag)) ||
            ClassTrace.IsTraceEnabled(typeof(MsBuildProjectLoader));

        private void Trace(string format, params object[] args)
        {
            if (Verbose)
                Log.Debug(format, args);
        }

        // Invalidate state.
        private void Invalidate()
        {
            _dom = new Lazy<MsBuildXmlDocument>(this.ValidateDOM);
            _root = new Lazy<Uri>(() => new Uri(Source, "."));
        }

        // (Re-)build DOM if necessary.
        private MsBuildXmlDocument ValidateDOM()
        {
            var dom = new MsBuildXmlDocument();
            System.IO.Stream src;
            // GetFileStream returns a fully buffered copy, so the network response is already
            // closed when the XML is parsed.
            using (src = GetFileStream(Source))
            {
                dom.Load(src);
            }

            return dom;
        }

        public void Download()
        {
            System.IO.Directory.CreateDirectory(this.Destination);
            // MsBuildXmlDocument's namespace manager binds the z prefix to the MSBuild 2003
            // namespace; an item without an Include attribute yields an empty string.
            foreach (var cpath in DOM.SelectNodes("//z:ClCompile | //z:ClInclude", NSMGR)
                .OfType<XmlElement>().Select(e => e.GetAttribute("Include")))
            {
                string unixcpath = cpath.Replace('\\', '/');
                GetFile(new Uri(this.Source, unixcpath));
            }

            GetFile(Source);

            GetLibraries();

            Trace("copied {0} file(s).", _filescopied);
        }

        /// <summary>
        /// HTTP requests get the shared cookie container, so cookies set by one response are sent
        /// with later requests; requests for other schemes are returned unchanged.
        /// </summary>
        private WebRequest CreateRequest(Uri uri)
        {
            var request = WebRequest.Create(uri);
            if (request is HttpWebRequest httprequest)
                httprequest.CookieContainer = Cookies;

            return request;
        }

        /// <summary>
        /// Reads the whole response into memory and rewinds it, so the caller gets a seekable
        /// stream that does not depend on the closed response.
        /// </summary>
        private System.IO.Stream GetFileStream(Uri uri)
        {
            using (var src = CreateRequest(uri).GetResponse())
            {
                using (var srcstream = src.GetResponseStream())
                {
                    var copy = new System.IO.MemoryStream();
                    srcstream.CopyTo(copy);
                    copy.Position = 0;
                    return copy;
                }
            }
        }

        private void GetFile(Uri uri)
        {
            try
            {
                var relpath = Uri.UnescapeDataString(
                    Root.MakeRelativeUri(uri).ToString());
                var basedir = System.IO.Path.TrimEndingDirectorySeparator(
                    System.IO.Path.GetFullPath(this.Destination));
                var fulldestination = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(basedir, relpath));
                // A relative path that climbs above Root, such as "../x.c", resolves outside the
                // destination and is refused.
                if (!fulldestination.StartsWith(basedir + System.IO.Path.DirectorySeparatorChar,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "E2816-14: MS project file " + StringExtensions.Quote(uri.ToString()) +
                        " resolves outside destination " + StringExtensions.Quote(basedir) + ".");
                }

                // Creates any intermediate folders before the file is written.
                var dir = System.IO.Path.GetDirectoryName(relpath);
                if (!String.IsNullOrEmpty(dir))
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Destination, dir));

                string filename = System.IO.Path.GetFileName(relpath);
                Trace("copy {0} -> {1} ...", uri, fulldestination);
                using (var src = CreateRequest(uri).GetResponse())
                {
                    using (var srcstream = src.GetResponseStream())
                    {
                        using (var dststream = System.IO.File.Create(fulldestination))
                        {
                            srcstream.CopyTo(dststream);
                            _filescopied++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the failing URI and then rethrows to the caller; AcquireLibrary wraps the
                // error.
                Log.Warning("{0}",
                    "E2816-13: MS project loader failed to download " + StringExtensions.Quote(uri.ToString()) +
                    ":\n" + e.Message);
                throw e;
            }
        }

        public const string MsBuildNamespaceURI = "http://schemas.microsoft.com/developer/msbuild/2003";

        /// <summary>
        /// Only entries that contain "/" and are not rooted are fetched. For example,
        /// "kernel32.lib;lib/x64/foo.lib" fetches only "lib/x64/foo.lib", resolved against the
        /// project URI.
        /// </summary>
        private void GetLibraries()
        {
            foreach (var compilersettings in DOM.SelectNodes("//z:Link/z:AdditionalDependencies", NSMGR)
                .OfType<XmlElement>().Select(e => e.InnerText)
                .Where(e => !String.IsNullOrEmpty(e)))
            {
                foreach (var setting in compilersettings.Split(';'))
                {
                    if (!setting.Contains("/"))
                        continue;
                    if (System.IO.Path.IsPathRooted(setting))
                        continue;

                    if (_libraries.Add(setting))
                    {
                        Trace("R3341-03: including library {0}.", setting.Quote());
                        GetFile(new Uri(Source, setting));
                    }
                }
            }
        }
    }
}
