/*
 * Implements the "user-export" command. It checks the password of a named credential, then
 * establishes a security transfer of that credential to a repository and prints the resulting
 * transfer code. The context's protection service must support ISecurityTransfer. The repository
 * is the -r value or else the context's current repository. Both the transfer code and the
 * repository location are kept on the instruction afterwards.
 */
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Security;
using Security.Context;

namespace DORLERIA.Shell.Model;

[CommandName("user-export")]
public class UserExportInstruction : InstructionModelAsync
{
    public string? Password { get; set; }

    public IRepositoryLocator? Repository { get; set; }

    /// <summary>
    /// Set by -u and passed to ic.GetSecurity to select the credential to export.
    /// </summary>
    public string UserName { get; set; }

    public string TransferCode { get; private set; }

    public string Location { get; private set; }

    public UserExportInstruction()
    {
        // Defaults to empty when the "-p" option is not given; the check below then compares
        // against an empty password.
        Password = string.Empty;
    }

    /// <summary>
    /// Every token must be an option or an option's value, so a plain word throws. -u, -r and -p
    /// each consume the token that follows.
    /// </summary>
    public static UserExportInstruction Parse(IEnumerable<string> tokens)
    {
        var mode = 1;

        var instruction = new UserExportInstruction();

        foreach (var token in tokens) {
            if (mode == 1) {
                if (token.StartsWith("-")) {
                    switch (token) {
                        case "-u": {
                            mode = 2;
                            break;
                        }

                        case "-r": {
                            mode = 3;
                            break;
                        }

                        case "-p": {
                            mode = 4;
                            break;
                        }

                        default: {
                            throw new ArgumentException("E4586-15: option " + token.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                        }
                    }
                }
                else {
                    throw new ArgumentException("E4586-14: argument not accepted.");
                }
            }
            else {
                if (mode == 2) {
                    instruction.UserName = token;
                    mode = 1;
                }
                else if (mode == 3) {
                    instruction.Repository = RepositoryManager.Lookup(token);
                    mode = 1;
                }
                else if (mode == 4) {
                    instruction.Password = token;
                    mode = 1;
                }
            }
        }

        return instruction;
    }

    public override async Task ExecuteAsync(IInstructionContext ic)
    {
        if (ic.Protection is not ISecurityTransfer sd) {
            throw new NotSupportedException("E4586-16: security transfer not supported.");
        }

        var security = ic.GetSecurity(UserName);

        if (!CheckPassword(security, Password ?? string.Empty)) {
            throw new ArgumentException("E4588-25: credential password mismatch.");
        }

        // The transfer receives the same password that passed the check.
        var transfer = new P4585CubePfxTransfer {
            Provider = sd,
            Security = security,
            Repository = Repository ?? ic.GetRepository()!,
            Password = Password
        };

        SecurityTransferToken token = await transfer.Establish();

        TransferCode = token.TransferCode;
        // Records the repository that was actually used, including the fallback to the context's
        // repository.
        Location = transfer.Repository!.Location;

        ic.Print("Q4586-17: security transfer code " + token.TransferCode.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
    }

    /// <summary>
    /// Only a PFX credential that has a password is actually checked. Every other credential gets a
    /// warning and counts as a match, so the export goes ahead.
    /// </summary>
    private bool CheckPassword(ISecurityContext credential, string password)
    {
        if (credential is PfxSecurityCredential pfx && pfx.HasPassword) {
            return pfx.CheckPassword(PasswordFactory.FromPlainText(password));
        }

        Warning(true, "W4588-24: credential [" + credential + "] does not support password, not checking.");

        return true;
    }
}
