using System.Collections.Generic;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams
{
    /// <summary>
    /// Locator expansion and routing as the shell and the publisher call them.
    /// </summary>
    public static class LocatorExtensions
    {
        /// <summary>
        /// Every repository stream the locator references, nested locator data included.
        /// </summary>
        public static IEnumerable<RepositoryStreamInfo> ExpandLocator(this IStreamLocator locator) => LocatorEnumerator.ExpandLocator(locator);

        /// <summary>
        /// Every repository stream the stream contents of the change set reference, each key once.
        /// </summary>
        public static IEnumerable<RepositoryStreamInfo> ExpandLocators(this ChangeSet cset)
        {
            var locators = cset.ExtractStreamContents().Select(sc => LocatorFormatter.FromSourceString(sc.Source)).Where(l => l != null);
            return new LocatorEnumerator().WithLocators(locators).GetRepositoryStreams();
        }

        /// <summary>
        /// The same content, bound to the first of the repositories (the locator's own one when none is given).
        /// </summary>
        public static IStreamLocator WithRepositories(this IStreamLocator locator, IEnumerable<IRepositoryLocator> repositories)
        {
            var repository = repositories?.FirstOrDefault() ?? locator.Repository;
            return new LocatorFactory(repository).Create(locator.Segments, locator.ContentKey, locator.ContentLength);
        }
    }
}
