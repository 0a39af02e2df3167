/*
 * An I/O context that collects repository locators, added one at a time, from a sequence or from a
 * binding source, and passes them on. When a download request is processed, the base handling runs
 * first and then all collected locators are appended to the request's repository list. The With
 * methods return the same context, so calls can be chained.
 */
using System.Collections.Generic;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Data;

using DORLERIA.Streams.IO;

namespace DORLERIA.Streams.IO.Contexts
{
    using Common.Stateful;

    public class RepositoryReadContext : IoContext
    {
        public RepositoryLocatorList Repositories { get; }
        public RepositoryReadContext(string label = null, IoContext parent = null) : base(label, parent)
        {
            Repositories = new RepositoryLocatorList(true);
        }
        public RepositoryReadContext WithRepository(IRepositoryLocator repository)
        {
            AddRepository(repository);
            return this;
        }
        public RepositoryReadContext WithRepositories(IEnumerable<IRepositoryLocator> repositories)
        {
            // A null sequence adds nothing.
            if (repositories != null)
                foreach (var repository in repositories)
                    AddRepository(repository);
            return this;
        }
        public RepositoryReadContext WithRepositoryBindings(IRepositoryBindingSource bs)
        {
            // Binding-source locators go straight into the list through AddRange, and a null
            // source adds nothing.
            if (bs != null)
                Repositories.AddRange(bs.GetRepositories());
            return this;
        }
        protected override void ProcessDownloadRequest(DownloadRequestEventArgs result)
        {
            base.ProcessDownloadRequest(result);
            result.Repositories.AddRange(Repositories.Locators);
        }

        void AddRepository(IRepositoryLocator repository)
        {
            Repositories.Add(repository);
            return;
        }
    }
}
