/*
 * Fetches one stream, identified by its key, from a remote repository as a read task. The
 * constructor rejects local repositories. Begin starts an asynchronous download that resolves the
 * repository's async stream service using the primary workspace's default security, awaits the
 * content for the key, then disposes it. A failure is logged as a warning, and SetComplete then
 * runs with the caught exception or with null.
 */
using System;
using System.IO;

using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Repositories;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Segments;

using Common;

using Security.Streams;

using Newtonsoft.Json.Linq;
using DORLERIA.Streams.Caching;
using DORLERIA.Extensions;
using DORLERIA.Shell;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryDownloadStreamTask : RepositoryReadTask
    {
        protected IRepositoryLocator Repository { get; private set; }
        protected byte[] StreamKey { get; private set; }

        public RepositoryDownloadStreamTask(IRepositoryLocator repository, byte[] streamkey)
            : base()
        {
            // The check runs before any field is set, so a local locator fails construction.
            // RepositoryReadStreamTask skips local locations before it creates one of these.
            Check(!repository.IsLocalRepository(), "E4313-08: remote repository required.");
            Repository = repository;
            this.StreamKey = streamkey;
        }

        public override void Begin()
        {
            // Begin returns at once; completion is reported later by DownloadAsync through
            // SetComplete.
            DownloadAsync();
        }

        private async void DownloadAsync()
        {
            Stream content = null;
            Exception error = null;

            try
            {
                /// Need to make sure that this is the right service.
                // The stream is read as the shell's user, the default security of its primary
                // workspace, as the workspace's own repository calls read.
                DORLERIAWorkspaceManager.TryLookup("$primary", out IWorkspace workspace);
                // If the lookup fails or the workspace is not an ICollectionManager, null is
                // passed as the security.
                Repository.GetRepositoryService<IStreamRepositoryAsync>(out IStreamRepositoryAsync repo, (workspace as ICollectionManager)?.DefaultSecurity);
                content = await repo.Get(StreamKey);
            }
            catch (Exception exception)
            {
                error = exception;
                Warning(ShowWarnings,
                    "W5015-16: stream " + StreamKey.To20String() +
                    " repository " + Repository.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) +
                    " download error:", exception);
            }
            finally
            {
                // The content stream is fetched but never read here, and it is disposed on both
                // the success and the failure path.
                content?.Dispose();
            }

            SetComplete(error);
        }
    }
}
