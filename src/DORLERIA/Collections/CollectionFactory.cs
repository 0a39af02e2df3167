using DORLERIA.Collections.Abstract;
using DORLERIA.Collections.Entries;
using DORLERIA.Configuration;
using DORLERIA.Content;
using DORLERIA.FileSystems;
using Common;
using System.Diagnostics;
using System.Reflection;

namespace DORLERIA.Collections;

    /// <summary>
    /// A factory for creating collections; this class mediates between the 
    /// presentation attributes of a collection (i.e., how DORLERIA will treat the collection)
    /// and the underlying operational classes that provide the processing.
    /// </summary>
    internal class CollectionFactory
    {
        #region Properties
        /// <summary>
        /// The various overridable parameters that will be supplied to each
        /// collection entry.
        /// </summary>
        protected DORLERIA.Collections.Abstract.ICollectionFactoryParameters Parameters { get; }

        /// <summary>
        /// Determines whether traces will be provided for the underlying collection system.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(CollectionFactory));

        #endregion

        #region Methods
        public override string ToString()
        {
            return GetType().Name;
        }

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

        protected void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                // Callers that give no message get this generic text.
                throw new ApplicationException(message ?? "M4339-11: collection factory check.");
            }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Initializes the collection object.
        /// </summary>
        /// <param name="parameters">An optional set of parameters to apply to each created collection.</param>
        public CollectionFactory(ICollectionFactoryParameters parameters)
        {
            Parameters = parameters;
        }
        #endregion



        /// <summary>
        /// Translate the URI into an appropriate collection entry.
        /// </summary>
        /// <param name="presenter"></param>
        /// <param name="uri"></param>
        /// <returns></returns>
        public CollectionEntry CreateCollectionEntry(ICollectionPresenter presenter, Uri uri)
        {
            // Based upon the URI, what are we about to try to
            // connect with?
            CollectionEntry result = uri.Scheme.ToLower() switch
            {
                "file" or "project" => CreateLocalCollectionEntry(presenter, uri),
                "http" or "https" => throw new NotSupportedException(
                        $"U4338-07: TODO: bind to http URI!"),
                "res4476" or "resource" => CreateResourceCollectionEntry(presenter, uri),
                "dorleria" => CreateSpecificCollectionEntry(presenter, uri),
                _ => new DefaultCollectionEntry(presenter, uri.ToString()),
            };

            // Trace the creation of the new collection entry.
            Trace(Verbose, LogSeverity.information, $"M4339-10: collection {uri.ToString().Quote()} => [{result}] created.");
            return result;
        }

        /// <summary>
        /// Create the file system that backs the supplied collection entry.
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public IFileSystemProjector CreateFileSystem(CollectionEntry entry)
        {
            // Based upon the URI, which file system should serve the entry?
            IFileSystemProjector result = entry.URI.Scheme.ToLower() switch
            {
                "file" => CreateLocalFileSystemProjector(entry.URI),
                "http" or "https" => throw new NotSupportedException(
                        $"U4338-07: TODO: bind to http URI!"),
                "project" => CreateProjectFileSystemProjector(entry.URI),
                _ => CreateDefaultFileSystem(entry),
            };

            return result;
        }

        /// <summary>
        /// Create the special DORLERIA services access files.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        private CollectionEntry CreateSpecificCollectionEntry(ICollectionPresenter presenter, Uri uri)
        {
            CollectionEntry result;

            // The whole URI string must match exactly; any other "dorleria" address throws.
            switch (uri.ToString())
            {
                case "dorleria:builtin:publication-cache":
                    result = new PublicationCacheCollectionEntry(presenter, uri.ToString());
                    break;

                case "dorleria:builtin:user-interface":
                    result = new ResourceAssemblyCollectionEntry(presenter, uri.ToString());
                    break;

                default:
                    throw new NotSupportedException(
                        $"E4543-12: specific URI {uri.ToString().Quote()} was not suported.");

            }

            return result;
        }



        /// <summary>
        /// Create a new filesystem based upon the local directory/file structure.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        private IFileSystemProjector CreateLocalFileSystemProjector(Uri uri)
        {
            LocalFileSystemProjector result = new(uri.LocalPath);
            // Stats is called right after construction, so a missing or unreadable local path
            // fails when the file system is created rather than on first use.
            result.Stats(null);
            return result;
        }

        private IFileSystemProjector CreateProjectFileSystemProjector(Uri uri)
        {
            string result = Directory.GetCurrentDirectory();
            // Unlike the "project" handling for entries, this is rooted at the process working
            // directory, not the configured project directory.
            result = Path.Combine(result, uri.Segments.ToSeparatorList(""));
            return CreateLocalFileSystemProjector(new(result));
        }



        private IFileSystemProjector CreateDefaultFileSystem(CollectionEntry entry)
        {
            string? containerFile = null;

            DORLERIA4260FileSystem result = new(entry.Security, entry.Collections, entry.UseAggregation)
            {
                CollectionName = entry.FileName,
            };

            // Only inventory collections get the schema installed; all others have schema
            // installation turned off.
            if (!entry.IsInventory)
            {
                // Do not install schema.
                result.Options |= DORLERIA4260Options.DisableSchemaInstallation;
            }

            // Where do we want to store the collection? What is the 
            // destination?
            string? constr = entry.Parameters.ConnectionString;
            // An explicit connection string takes priority, and then no container file is chosen,
            // so the caching status records a null container file.
            if (constr != null)
            {
                result.ConnectionString = constr;
            }
            else
            {
                // Determine the database file to use.
                containerFile = entry.Parameters.ContainerFile
                    ?? GetCollectionContainerFile(entry.CollectionURI, entry.UserName)
                    ?? DORLERIAConfiguration.GetDefaultContainerFile(entry.CollectionURI, entry.UserName);
            }

            // Record the caching status in a convenient place.
            entry.CachingStatus = new()
            {
                ConnectionString = result.ConnectionString,
                ContainerFile = containerFile?.Replace(@"\", "/"),
            };

            // Initialize the store.
            result.Mount(entry.CollectionURI, null, containerFile);

            return result;
        }

        /// <summary>
        /// Return the container file that should be used to store
        /// the collection. Taking into account the defaults that are currently
        /// in effect.
        /// </summary>
        /// <param name="colluri"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        private string? GetCollectionContainerFile(string? colluri, string? username)
        {
            string? result;

            // Establish the container file that should be used to store the collection.
            string? dcd = Parameters?.DefaultContainerDirectory;
            // Returning null lets the caller fall back to the configuration default container
            // file.
            if (dcd != null)
            {
                result = Path.Combine(dcd,
                    DORLERIAConfiguration.GetCollectionContainerFileName(colluri, username));
            }
            else
            {
                // Collection is being set up with a default storage container.
                result = null;
            }

            return result;
        }

        private string GetProjectDirectory()
        {
            return DORLERIAConfiguration.ProjectDirectory
                ?? throw new NotSupportedException("E4577-10: project-directory is not configured.");
        }

        private Uri TranslateProjectPath(Uri uri)
        {
            string result;
            // The "project" scheme is rebased onto the configured project directory, so it throws
            // when no project directory is set.
            if (uri.Scheme == "project")
            {
                result = Path.Combine(GetProjectDirectory(), uri.LocalPath);
            }
            else if (!uri.IsAbsoluteUri)
            {
                result = Path.Combine(GetProjectDirectory(), uri.OriginalString);
            }
            else
            {
                result = uri.LocalPath;
            }

            // This logs at warning severity even though it is only emitted when verbose tracing is
            // on.
            Trace(Verbose, LogSeverity.warning, $"W4476-06: using local item {result.Quote()}.");
            // The combined path is turned back into a URI, which the caller then requires to have
            // the "file" scheme.
            return new Uri(result);
        }

        private CollectionEntry CreateLocalCollectionEntry(ICollectionPresenter presenter, Uri colluri)
        {
            // If the local item is a virtual project path,
            // translate it to a known path on this system.
            Uri uri = TranslateProjectPath(colluri);

            // Check for a local location.
            Check(uri.Scheme == "file");

            // The return value.
            CollectionEntry result;

            // Verify that we can access the local fs object.
            string lp = uri.LocalPath;
            string ext = Path.GetExtension(lp);
            string urs = uri.ToString();

            // Determine what we are opening.
            // If it is a directory, then open it.
            if (Directory.Exists(lp))
            {
                // A directory is tested before a file, so a folder whose name ends in ".zip" still
                // opens as a local collection rather than an archive.
                result = new LocalCollectionEntry(presenter, colluri, lp);
            }
            // If it is a zip file.
            else if (File.Exists(lp))
            {
                if (ext.ToLower() == ".zip")
                {
                    // Any existing file with a ".zip" extension, matched without regard to case,
                    // is treated as an archive; every other existing file becomes a single-file
                    // collection.
                    result = new ZipFileCollectionEntry(presenter, colluri, lp);
                }
                // Present the file as a collection element.
                else
                {
                    result = new SingleFileCollectionEntry(presenter, colluri, lp);
                }
            }
            else
            {
                // A path that is neither a directory nor a file fails here rather than producing
                // an empty collection.
                throw new FileNotFoundException($"E4339-12: local object {lp.Quote()} was not found.");
            }

            return result;
        }






        /// <summary>
        /// Create the collection entry to manage a resource.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        /// <exception cref="ArgumentException"></exception>
        private CollectionEntry CreateResourceCollectionEntry(ICollectionPresenter presenter, Uri uri)
        {
            // The raw string form of the URI.
            string urs = uri.ToString();

            string ext,
                asmname,
                resname;

            // The assembly where the resource lives.
            Assembly asm;

            CollectionEntry result;
            bool cleanup = false;

            // Decompose the URI.
            string[] comp = urs.Split(':');
            // The URI string is split on every colon, so "resource:name.zip" has two parts and
            // uses the default assembly, while "resource:Assembly:name.zip" has three and loads
            // that assembly by name; a resource name containing a colon gives too many parts and
            // is rejected.
            switch (comp.Length)
            {
                // When no default resource assembly is configured, the entry assembly is used
                // instead.
                case 2: asm = DORLERIAConfiguration.DefaultResourceAssembly ?? Assembly.GetEntryAssembly()!;
                    resname = comp[1];
                    break;

                case 3:
                    asm = Assembly.Load(comp[1]);
                    resname = comp[2];
                    break;

                default:
                    throw new ArgumentException($"E4476-17: DORLERIA resource resource URI was malformed.");
            }

            // The extension is compared exactly, so only a lowercase ".zip" resource is accepted.
            ext = Path.GetExtension(resname);

            // Open the resource.
            Stream stm = asm.GetResourceStream(resname)!;
            try
            {

                // Handle zip files.
                if (ext == ".zip")
                {

                    // Construct a zip file handler to begin with.
                    result = new ZipFileCollectionEntry(presenter, uri, urs, stm);
                    // Setting this flag hands the stream to the zip entry, so the finally block
                    // leaves it open; on any other path, including a thrown exception, the stream
                    // is disposed here.
                    cleanup = true;
                }
                else
                {
                    throw new NotSupportedException(
                        $"R4476-18: resource {urs.Quote()} presentation not supported.");
                }
            }
            finally
            {
                if (!cleanup)
                {
                    stm.Dispose();
                }
            }

            return result;
        }
    }
