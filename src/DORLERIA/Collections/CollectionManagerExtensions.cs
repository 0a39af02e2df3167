using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Namespaces;
using DORLERIA.Security;
using Common;

namespace DORLERIA.Collections;

    /// <summary>
    /// Additional convenience methods for calling mount.
    /// </summary>
    public static class CollectionManagerExtensions
    {
        #region Static methods
        public static GroupSecurityMapper GetGroupSecurity(this ICollectionManager collections, string groupuri)
        {
            return new DORLERIAGroupSecurityMapper(collections, groupuri, null, null);
        }
        #endregion

        #region Instance methods
        /// <summary>
        /// Acquire a lock, based upon the supplied parameters.
        /// </summary>
        /// <returns></returns>
        public static ILockWaiter Lock(this ICollectionManager collections, IEnumerable<string> path, bool exclusive = true, string? owner = null, TimeSpan? timeout = default)
        {
            // Only the enumerable overload carries owner and timeout; the string overload below
            // sets the domain instead and leaves these unset.
            var parms = new LockParameters()
            {
                Exclusive = exclusive,
                Timeout = timeout,
                Owner = owner,
            };

            return collections.Lock(path, parms);
        }

        /// <summary>
        /// Acquire a lock, based upon the supplied parameters.
        /// </summary>
        /// <returns></returns>
        public static ILockWaiter Lock(this ICollectionManager collections, string path, bool exclusive = true, LockDomain domain = LockDomain.Local)
        {
            var parms = new LockParameters()
            {
                Exclusive = exclusive,
                Domain = domain,
            };

            return collections.Lock(PathBuilder.Parse(path), parms);
        }

        /// <summary>
        /// Open the desired file, based upon the supplied parameters.
        /// </summary>
        public static Task<Stream> OpenFile(this ICollectionManager collections, string path, FileMode mode = FileMode.Open, FileAccess access = default)
        {
            var parms = new FileOpenParameters()
            {
                Access = access,
                Mode = mode,
            };

            return collections.OpenFile(PathBuilder.Parse(path), parms);
        }
        #endregion

        #region Collection extensions
        /// <summary>
        /// Attempt to delete the path-qualified entry.
        /// </summary>
        /// <param name="collections"></param>
        /// <param name="path"></param>
        /// <exception cref="FileNotFoundException"></exception>
        public static void Delete(this ICollectionManager collections, string path)
        {
            // The path is parsed into an array once, so the skip below and the collection lookup
            // see the same segments.
            IEnumerable<string> pas = PathBuilder.Parse(path).ToArray();

            // The lookup takes the collection along the path that holds the file; the null branch
            // below runs when no collection matches.
            var entry = collections.OpenCollection(pas, ancestor: true);
            if (entry != null)
            {
                // The collection's own presentation prefix is removed so the delete receives a
                // path relative to that collection's file system.
                pas = pas.Skip(entry.PresentationPath.Length);
                entry.FS.Delete(pas.ToPath());
            }
            else
            {
                throw new FileNotFoundException("E4646-16: file to delete was not found.");
            }
        }
        #endregion
    }
