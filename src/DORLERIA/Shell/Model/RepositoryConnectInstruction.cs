/*
 * Parses the repository-connect command and checks the connection to one or more repositories,
 * then records the results. Parse collects flags, an optional actor user name and repository
 * locators. ExecuteAsync resolves the target repositories and checks each in parallel under the
 * actor's security context. It then reports failures, makes the last repository current when asked
 * or when none is set, updates repository preferences and stores the per-repository status in
 * Status. Manifest availability for each repository comes from the trust manager and is condensed
 * into a one-character code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    using Common;
    using Common.Collections;

    using DORLERIA.Shell.Abstract;

    using DORLERIA.Extensions;
    using DORLERIA.Repositories;
    using DORLERIA.Repositories.Data;

    using DORLERIA.Manifest;

    /// <summary>A repository connect instruction model.</summary>
    [DORLERIA.Shell.Attributes.CommandName("repository-connect", "connect")]
    public class RepositoryConnectInstruction : InstructionModelAsync
    {
        /// <summary>Gets or sets the actor user name.</summary>
        public string ActorUserName { get; set; }

        /// <summary>Gets the repositories.</summary>
        public OrderedSet<IRepositoryLocator> Repositories { get; }

        /// <summary>Gets or sets whether to set default repository.</summary>
        public bool SetDefault { get; set; }

        /// <summary>
        /// Set by -p; prints the collected session status after preferences are updated.
        /// </summary>
        public bool ShowManifest { get; set; }

        /// <summary>
        /// Holds one status per checked repository, in the same order as the repositories, and is
        /// assigned only after every other step of ExecuteAsync completes.
        /// </summary>
        public RepositorySessionStatus[] Status { get; private set; }

        public RepositoryConnectInstruction()
        {
            this.Repositories = new OrderedSet<IRepositoryLocator>();
        }

        /// <summary>
        /// Lets callers build an instruction in code without parsing tokens; returns the same
        /// instance for chaining.
        /// </summary>
        public RepositoryConnectInstruction WithSetDefault(bool argument)
        {
            this.SetDefault = argument;

            return this;
        }

        public static RepositoryConnectInstruction Parse(
            IEnumerable<string> tokens)
        {
            // State 1 reads flags and repository names; -a switches to state 2 so the next token,
            // even one starting with a dash, becomes the actor user name. If -a is the last token,
            // ActorUserName stays null.
            int state = 1;

            var instruction = new RepositoryConnectInstruction();

            foreach (var token in tokens)
            {
                switch (state)
                {
                    case 1:

                        if (token.StartsWith("-"))
                        { // flags:
                            switch (token)
                            {
                                case "-a":

                                    state = 2;

                                    break;

                                case "-d":

                                    instruction.SetDefault = true;

                                    break;

                                case "-p":

                                    instruction.ShowManifest = true;

                                    break;

                                case "-v":

                                    instruction.Verbose = true;

                                    break;

                                default:
                                    throw new ArgumentException(
                                        "E4515-14: option "
                                        + token.Quote()
                                        + " was not supported.");
                            }
                        }
                        else
                        { // repository name:
                            // Repository names are turned into locators during parsing, in
                            // command-line order, and that order later decides which repository
                            // becomes current.
                            instruction.Repositories.Add(
                                InstructionModelAsync.RM.GetRepositoryLocator(token));
                        }

                        break;

                    case 2:
                        { // actor user name:
                            // After taking the user name the parser returns to state 1, and a
                            // repeated -a overwrites the earlier name.
                            instruction.ActorUserName = token;

                            state = 1;
                        }
                        break;
                }
            }

            return instruction;
        }

        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            var repositories = this.GetRepositories(ic);

            if (!repositories.Any())
            {
                throw new ArgumentException("E4511-04: no repositories specified.");
            }

            // All repositories are checked concurrently, and WhenAll returns the statuses in the
            // same order as the repositories. An exception from any check's status inquiry
            // propagates out of ExecuteAsync.
            var status = Task.WhenAll(
                repositories.Select(e => this.CheckConnection(ic, e))).Result;

            var failures = status
                .Where(s => !s.IsConnected)
                .ToList();

            // Verbose mode prints one error per failed repository with its full error summary,
            // whether or not the context is silent. Otherwise a single combined line lists all
            // failed locations, and it is suppressed when the context is silent.
            if (this.Verbose)
            {
                foreach (var failure in failures)
                {
                    ic.Print(
                        "E5125-13: repository "
                        + failure.Location.Quote()
                        + " is NOT connected:\n"
                        + failure.Error.ToSummaryString(),
                        LogSeverity.error);
                }
            }
            else if (failures.Any() && !ic.IsSilent)
            {
                ic.Print(
                    "E5125-53: repository "
                    + failures.Select(
                        r => r.Location.Quote()).ToSeparatorList()
                    + " connection failed.",
                    LogSeverity.error);
            }

            // The last repository wins, so "connect r1 r2 -d" makes r2 current, even if r2 failed
            // the connection check.
            var repository = repositories.LastOrDefault();

            if (repository != null)
            {
                // Without -d, the current repository is replaced only when none is set yet; both
                // the context and its parent receive the new default.
                if (this.SetDefault || ic.GetRepository() == null)
                {
                    ic.SetRepository(repository);

                    ic.Parent.DefaultRepository = repository;
                }
            }

            // Preferences are updated for every resolved repository, whether or not it connected.
            await this.UpdatePreferences(ic, repositories);

            if (this.ShowManifest)
            {
                ic.PrintRepositoryStatus(status);
            }

            this.Status = status;
        }

        private IEnumerable<IRepositoryLocator> GetRepositories(
            IInstructionContext ic)
        {
            IEnumerable<IRepositoryLocator> repositories;

            // Explicit repositories take precedence; otherwise the context's current repository is
            // the only target, and with neither the command fails before any connection check.
            if (this.Repositories.Any())
            {
                repositories = this.Repositories;
            }
            else
            {
                var repository = ic.GetRepository();

                if (repository != null)
                {
                    repositories = new[] { repository };
                }
                else
                {
                    throw new ArgumentException("E4518-10: default repository was not specified.");
                }
            }

            return repositories;
        }

        private async Task<RepositorySessionStatus> CheckConnection(
            IInstructionContext ic,
            IRepositoryLocator repository)
        {
            // The security context is built from the user name given with -a, and null is passed
            // when -a was not used.
            var security = ic.GetSecurity(this.ActorUserName);

            // The status inquiry sits outside the try block, so its failure fails the whole check
            // instead of becoming a manifest code.
            var result = await repository
                .GetRepositoryService<IRepositoryStatusInquiry>(security)
                .GetStatus();

            // ManifestStatus codes: the first character of a publication manifest's kind text when
            // one is found, "-" when the trust entry is not a publication manifest, and "E" when
            // the lookup throws. For example, a kind text of "Full" yields "F".
            try
            {
                var entry = await this.GetManifestFromTrustManager(
                    ic,
                    repository,
                    security);

                if (entry is IManifestEntry manifestEntry
                    && manifestEntry.Manifest is IPublicationManifest pub)
                {
                    // An empty kind text makes Substring throw, and the catch below then turns
                    // that into "E".
                    result.ManifestStatus = pub.ManifestKindText.Substring(0, 1);

                    result.IsManifestAvailable = true;
                }
                else
                {
                    result.ManifestStatus = "-";
                }
            }
            catch (Exception exception)
            {
                // ShowWarnings is passed as the first argument to Warning, and the "E" code is set
                // either way.
                this.Warning(
                    this.ShowWarnings,
                    "W4993-18: DORLERIA repository "
                        + repository.Location.Quote()
                        + " manifest unavailable ["
                        + exception.GetType().Name
                        + "]:",
                    exception);

                result.ManifestStatus = "E";
            }

            return result;
        }

        private async Task<IManifestEntry> GetManifestFromManifestResolver(
            IInstructionContext ic,
            IRepositoryLocator repository,
            global::Security.Context.ISecurityContext security)
        {
            var resolver = new DORLERIARepositoryManifestResolver(ic.Collections);

            return await resolver.SearchRepositoryManifest(repository, security);
        }

        private async Task<IManifestEntry> GetManifestFromTrustManager(
            IInstructionContext ic,
            IRepositoryLocator repository,
            global::Security.Context.ISecurityContext security)
        {
            // Looks up the repository's location in the trust store under the repository relation.
            return await ic.Collections.Trust.Lookup(
                repository.Location,
                Security.TrustRelation.Repository);
        }

        private async Task UpdatePreferences(
            IInstructionContext ic,
            IEnumerable<IRepositoryLocator> repositories)
        {
            // Preferences are updated only when the collections expose a preferences service;
            // otherwise this step does nothing.
            if (ic.Collections.TryGetService<IRepositoryPreferences>(
                out var rpm))
            {
                // Monitor statuses are fetched in parallel and then applied one at a time in
                // repository order, so the preference updates never run concurrently.
                var repositoryStatus = await Task.WhenAll(
                    repositories.Select(
                        r => ic.Collections.Repositories.GetMonitorStatus(r)));

                foreach (var entry in repositoryStatus)
                {
                    await rpm!.Update(entry);
                }
            }
        }
    }
}
