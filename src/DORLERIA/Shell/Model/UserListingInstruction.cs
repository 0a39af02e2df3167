/*
 * Implements the "user-listing" command, also called "lu" and "user-list". It prints credentials
 * from a source chosen by flag: the protection collection's credentials (-c), the PFX files in the
 * credential directory (-f), or the validator's certificate entries (-s). By default it lists the
 * named users, or all registered certificate contexts if no names are given. Security contexts are
 * turned into UserStatus rows concurrently, each with a display name from the trust collection
 * when one is found, and then printed together.
 */
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Collections;
using DORLERIA.Configuration;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Abstract;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Data;
using Common;
using Security.Context;

namespace DORLERIA.Shell.Model;

[CommandName("user-listing", "lu", "user-list")]
internal class UserListingInstruction : InstructionModelAsync
{
    /// <summary>
    /// Passed twice to PrintUserStatus. It has no effect on the PFX and validator listings.
    /// </summary>
    public bool ShowManifest { get; set; }

    /// <summary>
    /// One of "protection", "pfx-listing" or "validator", or null for the default listing. When
    /// several source flags are given, the last one wins.
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// Plain words from Parse. They are used only by the default listing.
    /// </summary>
    public List<string> UserNames { get; }

    public UserListingInstruction()
    {
        UserNames = new();
    }

    public static UserListingInstruction Parse(IEnumerable<string> tokens)
    {
        var instruction = new UserListingInstruction();

        foreach (var token in tokens) {
            if (token.StartsWith("-")) {
                switch (token) {
                    case "-p": {
                        instruction.ShowManifest = true;
                        break;
                    }

                    case "-c": {
                        instruction.Source = "protection";
                        break;
                    }

                    case "-f": {
                        instruction.Source = "pfx-listing";
                        break;
                    }

                    case "-s": {
                        instruction.Source = "validator";
                        break;
                    }

                    default: {
                        throw new ArgumentException("E4504-10: option " + token.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " unsupported.");
                    }
                }
            }
            else {
                instruction.UserNames.Add(token);
            }
        }

        return instruction;
    }

    public override async Task ExecuteAsync(IInstructionContext ic)
    {
        IEnumerable<ISecurityContext> contexts;

        switch (Source) {
            case "protection": {
                await PrintSecurityContexts(ic, ic.Collections.Protection.Credentials.OfType<ISecurityContext>());
                break;
            }

            case "pfx-listing": {
                PrintPfxListing(ic);
                break;
            }

            case "validator": {
                PrintCertificateEntries(ic, ic.Collections.Protection.Validator.AllEntries);
                break;
            }

            default: {
                // Each named user is resolved through ic.GetSecurity. With no names, every context
                // registered with ic.Certificates is listed.
                contexts = UserNames.Any() ? UserNames.Select(e => ic.GetSecurity(e)) : ic.Certificates.Contexts;

                await PrintSecurityContexts(ic, contexts);

                break;
            }
        }
    }

    /// <summary>
    /// Lists the *.pfx files in the credential directory and returns one PFX entry per file, named
    /// without its extension; for example, alice.pfx becomes Name alice. The files themselves are
    /// not opened.
    /// </summary>
    public static IEnumerable<SecurityContainerResult> GetPfxContainers()
    {
        var pfxContainers = Directory.GetFiles(DORLERIAConfiguration.CredentialDirectory, "*.pfx")
            .Select(e => new SecurityContainerResult {
                Name = Path.GetFileNameWithoutExtension(e),
                ContainerKind = "PFX"
            }).ToList();

        return pfxContainers;
    }

    private async Task<UserStatus> GetUserStatus(IInstructionContext ic, ISecurityContext security)
    {
        var userName = security.UserName;

        // IsDefault compares this context with the context's current security using ==.
        var result = new UserStatus {
            UserName = userName,
            KeyIdentifier = security.KeyIdentifier,
            HasPrivateKey = security.HasPrivateKey,
            IsDefault = security == ic.GetSecurity(),
            Credential = security,
            RepositoryURIs = security.GetRepositoryURIs().ToList()
        };

        // The display name is optional. Lookup failures leave it unset, and a
        // FileNotFoundException does not even produce a warning.
        try {
            IPublicationManifest? um = (await ic.Collections.Trust.Lookup(userName, TrustRelation.User)).Manifest;

            if (um != null) {
                result.DisplayName = um.DisplayName;
            }
        }
        catch (Exception ex) {
            // The type test and the warning use the exception returned by PruneToSignificant, not
            // the one that was caught.
            ex = ex.PruneToSignificant();

            if (ex is not FileNotFoundException) {
                Warning(true, "W4521-06: user manifest unavailable: " + ex.Message, ex);
            }
        }

        return result;
    }

    private void PrintPfxListing(IInstructionContext ic)
    {
        ic.Print("D4692-01: PFX container directory " + DORLERIAConfiguration.CredentialDirectory.Quote());

        foreach (var entry in GetPfxContainers()) {
            ic.Print($"D4691-01: {entry.ContainerKind,-10} {entry.Name}");
        }
    }

    private async Task PrintSecurityContexts(IInstructionContext ic, IEnumerable<ISecurityContext> source)
    {
        // Materialised so that the sequence is enumerated once before the concurrent status
        // lookups start.
        source = source.ToList();

        // Task.WhenAll returns the statuses in the same order as the source, so the printed rows
        // follow that order.
        IEnumerable<UserStatus> results = await Task.WhenAll(source.Select(s => GetUserStatus(ic, s)));

        ic.PrintUserStatus(results, ShowManifest, ShowManifest);
    }

    private void PrintCertificateEntries(IInstructionContext ic, IEnumerable<ICertificateEntry> entries)
    {
        foreach (ICertificateEntry entry in entries) {
            // The first certificate in each chain supplies the subject. The private key is
            // mentioned only when the entry has a credential that reports one.
            ic.Print("D5073-15: certificate " + entry.Chain[0].Subject.Quote() + (entry.Credential?.HasPrivateKey ?? false ? " with private key" : "") + ":\n" + entry.Chain.ToDebugString());
        }
    }
}
