/*
 * Declares stream content contracts. Directed content groups IStreamContent items by repository
 * and holds a settable pending write, and an owner scores repositories. Dynamic content can be
 * closed and disposed, and a binding source adds repository locators and returns them as a list.
 */
using System;
using System.Collections.Generic;

namespace DORLERIA.Streams
{
    public interface IDirectedStreamContent : IStreamContent
    {
        IStreamContent Current { get; }
        IEnumerable<IStreamContent> Items { get; }
        IPendingWrite PendingWrite { get; set; }

        void RegisterStaticContent(IStreamContent sc);
        bool HasRepository(object r);
        /// <summary>
        /// Follows the Try pattern, returning a bool with the content in an out argument;
        /// repositories are passed as object here rather than as a locator type.
        /// </summary>
        bool TryGetRepositoryContent(object r, out IStreamContent sc);
        IEnumerable<IStreamContent> GetUndirectedContents();
    }

    public interface IDirectedStreamOwner
    {
        double GetRepositoryScore(object repository);
    }

    public interface IDynamicStreamContent : IStreamContent, IDisposable
    {
        void Close();
    }

    public interface IPendingWrite
    {
        bool IsPending { get; }
    }

    public interface IRepositoryBindingSource
    {
        bool Add(IRepositoryLocator repository);
        RepositoryLocatorList GetRepositories();
    }
}
