/*
 * Exposes a local directory tree as a namespace that can be opened, read into a change set and
 * written from one. Open must run first: it walks up from the requested path to the nearest
 * existing directory, stores its information and hands back the missing trailing segments. Until
 * then BasePath, URI, GetLocalPath, Read and ToString throw. Read turns the tree under a sub-path
 * into change elements through LocalFileSystemReader. Write hands a change set to a
 * LocalFileSystemWriteContext. GetContent lets ContentResolution subscribers supply a stream
 * before it falls back to the content itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;

using Common;

namespace DORLERIA.Local
{
    [ ObjectFactory(1) ]
    public class LocalFileSystemNamespace : INamespace, INamespaceIO, INamespaceWithURI, INamespaceWithLabel, INamespaceWithRepository, ILocalFileSystemNamespace, ILocalFileInformationSource, ILocalFileSystemModifyAccess, ILocalFileSystemVolumeManager
    {
        /// <summary>
        /// Set only by Open; null means the namespace has not been opened.
        /// </summary>
        private LocalFileInformation _localinfo;

        public event ContentResolutionEventHandler ContentResolution;

        public string BasePath
        {
            get
            {
                if (_localinfo == null)
                {
                    throw new InvalidOperationException("E3127-01: local namespace was not opened.");
                }

                return _localinfo.LocalPath;
            }
        }

        public object Repository => null;

        public string Label { get; private set; }

        public LocalFileInformation LocalInfo => _localinfo;

        /////////////////////////////////////////////////////////////////////

        public LocalFileSystemNamespace()
        { }

        /////////////////////////////////////////////////////////////////////

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(LocalFileSystemNamespace));

        [ System.Diagnostics.Conditional("DEBUG") ]
        protected void Trace(string message)
        {
            if (Verbose)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
            }
        }

        public override string ToString()
        {
            return GetType().Name + "(file://" + BasePath + ")";
        }

        /////////////////////////////////////////////////////////////////////

        public INamespace Open(string path, out string[] remainder)
        {
            List<string> rn = new List<string>();
            string fullpath = Path.GetFullPath(path);
            // Strips trailing segments until an existing directory is found and collects them in
            // their original order. For example, for /a/b/c where only /a exists, fullpath ends as
            // /a and remainder is [b, c].
            while (!Directory.Exists(fullpath))
            {
                rn.Insert(0, Path.GetFileName(fullpath));
                fullpath = Path.GetDirectoryName(fullpath);
                // GetDirectoryName returns null once it is past the root, so reaching null means
                // no part of the path exists.
                if (fullpath == null)
                {
                    throw new FileNotFoundException("E2145-09: local path " + path.Quote() + " does not exist, unable to open namespace.");
                }
            }

            LocalFileInformation localinfo = new LocalFileInformation(fullpath);
            // This second check goes through LocalFileInformation and throws the same error if
            // that object reports the directory missing.
            if (!localinfo.Exists)
            {
                throw new FileNotFoundException("E2145-09: local path " + path.Quote() + " does not exist, unable to open namespace.");
            }

            string localpath = Path.GetFileName(path);
            remainder = rn.ToArray();
            // The stored information is replaced only after every check passes, so a failed Open
            // leaves any earlier opened state in place.
            _localinfo = localinfo;
            return this;
        }

        /////////////////////////////////////////////////////////////////////

        public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
        {
            // A null options, or a TransferContext that is not an ITransferContext, gives a null
            // context, and the write then runs without progress reports.
            ITransferContext tc = options?.TransferContext as ITransferContext;
            using(LocalFileSystemWriteContext context = new LocalFileSystemWriteContext(this, cset, tc))
            {
                // Execute runs synchronously, so every change has been applied when Write returns;
                // the same change set instance is returned.
                context.Execute();
            }

            return cset;
        }

        public ChangeSet Read(ReadOptions query = null)
        {
            query = query ?? new ReadOptions();

            IChangeContainer iparent;
            string localpath = GetLocalPath(query.Path);

            ChangeSet cset = ChangeSetFactory.CreateChangeSet();
            iparent = cset;

            // The requested depth is raised by one because the reader spends one level per
            // directory: LoadLocalRecurse lists entries only while maxdepth > 0 and passes
            // maxdepth - 1 into each child directory. MaximumDepth 0 becomes 1, which lists the
            // start directory's direct entries with subdirectories left empty. MaximumDepth 1
            // becomes 2, which also lists the entries of those subdirectories.
            int maxdepth = Int32.MaxValue;
            if (query.MaximumDepth.HasValue)
            {
                maxdepth = query.MaximumDepth.Value;
                // Skipping the increment at Int32.MaxValue keeps the value from overflowing to a
                // negative depth.
                if (maxdepth < Int32.MaxValue)
                {
                    ++maxdepth;
                }
            }

            // With IncludeSelf, the start path itself becomes the top element, created with no
            // children, and everything else nests under it one level lower. For example,
            // MaximumDepth 0 gives maxdepth 1 and then 0, so only the self element is returned. A
            // missing path makes iparent null, and the recurse below then adds nothing because the
            // path is not a directory.
            if (query.IncludeSelf)
            {
                iparent = LocalFileSystemReader.LoadLocalSelf(iparent, localpath);
                --maxdepth;
            }

            LocalFileSystemReader.LoadLocalRecurse(iparent, localpath, maxdepth);
            return cset;
        }

        /////////////////////////////////////////////////////////////////////

        public string URI
        {
            get
            {
                if (_localinfo == null)
                {
                    throw new InvalidOperationException("local namespace object has not been opened.");
                }

                return _localinfo.GetURI().ToString();
            }
        }

        /// <summary>
        /// Joins the segments with '/' under BasePath and rejects any result that resolves outside
        /// it, so '..' segments or a rooted segment cannot leave the opened directory. A null or
        /// empty sequence yields BasePath itself.
        /// </summary>
        public string GetLocalPath(IEnumerable<string> rn)
        {
            rn = rn ?? new string[0];
            string basepath = BasePath;
            string localpath = Path.Combine(basepath, rn.ToSeparatorList("/"));
            if (!IsWithinBase(basepath, localpath))
            {
                throw new ArgumentException("E3127-02: path " + localpath.Quote() + " lies outside of the namespace base path.");
            }

            return localpath;
        }

        /// <summary>
        /// Compares full paths through their relative form. The path lies outside when the relative
        /// form is '..', starts with '..' plus a separator, or is rooted, which happens when the
        /// two paths share no root. For example, base /data and path /data/x/../../etc give ../etc
        /// and are refused. /data/x gives x and passes, and so does a name such as ..foo.
        /// </summary>
        private static bool IsWithinBase(string basepath, string localpath)
        {
            string relative = Path.GetRelativePath(Path.GetFullPath(basepath), Path.GetFullPath(localpath));
            return !Path.IsPathRooted(relative)
                && relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Raises ContentResolution first so a handler can put a stream in args.S. Only when no
        /// handler does is the content asked directly, and a stream that is still null is an error.
        /// The repository reaches handlers only.
        /// </summary>
        public Stream GetContent(IStreamContent content, object repository)
        {
            ContentResolutionEventArgs args = new ContentResolutionEventArgs(content);
            args.Repository = repository;
            ContentResolution?.Invoke(this, args);

            if (args.S == null)
            {
                args.S = content.GetContent();
            }

            if (args.S == null)
            {
                throw new InvalidOperationException("E2123-04: unable to access content [" + content + "].");
            }

            return args.S;
        }

        /// <summary>
        /// Takes a file URI rather than a plain path. Trailing slashes are trimmed from its local
        /// path, and the file is opened for reading and writing, created if absent.
        /// </summary>
        public Stream OpenModifyStream(string path)
        {
            if (!Uri.TryCreate(path, UriKind.Absolute, out Uri uri) || (uri.Scheme != "file"))
            {
                throw new ArgumentException("The specified path " + path.Quote() + " is malformed.");
            }

            string localpath = uri.LocalPath.TrimEnd(new[] { '/', '\\' });
            return File.Open(localpath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        /// <summary>
        /// Uses the given path directly, whether or not this namespace has been opened.
        /// </summary>
        public LocalVolumeInformation GetVolumeInformation(string path)
        {
            LocalFileInformation localinfo = new LocalFileInformation(path);
            return localinfo.GetVolumeInformation();
        }
    }
}
