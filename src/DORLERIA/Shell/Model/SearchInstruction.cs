/*
 * Implements the "search" command. Parse collects keywords, repository locators and flags.
 * ExecuteAsync hashes each keyword with SHA-256, runs a SearchTask over the chosen repositories
 * with those hashes as anchors, stores the result and prints it. Repositories come from the
 * context's search list when --all is set; otherwise they come from the -r options or, if none
 * were given, from the context defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Common.Collections;
using Security.Context;

namespace DORLERIA.Shell.Model;

[CommandName("search")]
public class SearchInstruction : InstructionModelAsync
{
    /// <summary>
    /// Raw anchor values that are merged with the keyword hashes. Parse never fills this list.
    /// </summary>
    public List<byte[]> Anchors { get; }

    public HashSet<string> Keywords { get; }

    /// <summary>
    /// Filled by -r tokens in the order given, and ignored when SearchAll is set.
    /// </summary>
    public OrderedSet<IRepositoryLocator> Repositories { get; }

    /// <summary>
    /// Stored even in silent mode, so callers can read the result without any output.
    /// </summary>
    public PublicationSearchResult Result { get; private set; }

    public bool SearchAll { get; set; }

    public bool ShowExtended { get; set; }

    public SearchInstruction()
    {
        Anchors = new();
        Keywords = new();
        Repositories = new();
    }

    /// <summary>
    /// Mode 1 reads flags and keywords, and mode 2 takes the next token as a repository locator.
    /// Any unknown token starting with a dash throws, so a keyword cannot begin with a dash.
    /// Example: "-r repoA alpha beta" yields one repository and the keywords alpha and beta.
    /// </summary>
    public static SearchInstruction Parse(IEnumerable<string> tokens)
    {
        var mode = 1;

        var instruction = new SearchInstruction();

        foreach (var token in tokens) {
            if (mode == 1) {
                if (token.StartsWith("-")) {
                    switch (token) {
                        case "-r": {
                            mode = 2;
                            break;
                        }

                        case "-v": {
                            instruction.SetVerbose(true);
                            break;
                        }

                        case "-*":
                        case "--all": {
                            instruction.SearchAll = true;
                            break;
                        }

                        case "-p": {
                            instruction.ShowExtended = true;
                            break;
                        }

                        default: {
                            throw new ArgumentException("E4523-08: option " + token.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not accepted.");
                        }
                    }
                }
                else {
                    instruction.Keywords.Add(token);
                }
            }
            else if (mode == 2) {
                instruction.Repositories.Add(RepositoryManager.Instance.GetRepositoryLocator(token));
                mode = 1;
            }
        }

        return instruction;
    }

    public override async Task ExecuteAsync(IInstructionContext ic)
    {
        ISecurityContext security = ic.GetSecurity();

        IEnumerable<IRepositoryLocator> repositories;

        if (SearchAll) {
            repositories = ic.GetSearchRepositories();
        }
        else {
            repositories = Repositories.Any() ? Repositories : ic.GetDefaultRepositories();
        }

        if (!repositories.Any()) {
            throw new ArgumentException("E4523-11: repository required.");
        }

        if (Verbose) {
            ic.Print("- " + repositories.Select(e => e.Location).ToSeparatorList("\n- "));
        }

        // Each keyword becomes its SHA-256 hash, and the hashes are combined with any raw anchors
        // into one array that is passed to the task.
        byte[][] keywordAnchors = Keywords.Select(e => e.ToSHA256()).Union(Anchors).ToArray();

        // The search result is fully available before anything is stored or printed.
        var result = new SearchTask(ic.GetRAC(security))
            .WithRepositories(repositories)
            .WithAnchors(keywordAnchors)
            .Start()
            .Result;

        Result = result;

        // In silent mode the result is kept but nothing is printed.
        if (ic.IsSilent) {
            return;
        }

        ic.Print("D5132-04: search found " + result.Manifests.Length + " result(s):");

        await ic.PrintSearchResult(result, ShowExtended);
    }
}
