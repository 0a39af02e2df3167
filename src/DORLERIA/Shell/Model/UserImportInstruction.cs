/*
 * Implements the "user-import" command, the counterpart of user-export. It takes a transfer code
 * and acquires the credential from the repository through a transfer object. It then registers the
 * credential with the context's certificates and saves it through the protection service under its
 * common name with the given password. The registered context is kept in Credential.
 */
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Security;
using Security.Context;

namespace DORLERIA.Shell.Model;

[CommandName("user-import")]
public class UserImportInstruction : InstructionModelAsync
{
    public string TransferCode { get; set; }

    public string? Password { get; set; }

    public ISecurityContext Credential { get; private set; }

    public IRepositoryLocator? Repository { get; set; }

    public string? UserName { get; set; }

    /// <summary>
    /// Any plain word becomes the transfer code, and a later word overwrites an earlier one. -u and
    /// -r each consume the next token, and any other option throws.
    /// </summary>
    public static UserImportInstruction Parse(IEnumerable<string> tokens)
    {
        var mode = 1;

        var instruction = new UserImportInstruction();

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

                        default: {
                            throw new ArgumentException("E4586-15: option " + token.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                        }
                    }
                }
                else {
                    instruction.TransferCode = token;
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
            }
        }

        return instruction;
    }

    public override async Task ExecuteAsync(IInstructionContext ic)
    {
        var token = new SecurityTransferToken {
            TransferCode = TransferCode
        };

        var transfer = new P4585CubePfxTransfer {
            Provider = ic.Protection as ISecurityTransfer,
            Repository = Repository ?? ic.GetRepository()!,
            Password = Password
        };

        var credential = await transfer.Acquire(token);

        // The context returned by registration replaces the acquired one; that returned context is
        // what gets saved and stored.
        credential = ic.Certificates.RegisterContext(credential);

        // The file name is the credential's common name, and the password is the same value given
        // to the transfer.
        var parameters = new CredentialParameters {
            FileName = credential.CommonName,
            Password = PasswordFactory.FromPlainText(Password)
        };

        Trace(true, "M5115-14: DORLERIA import credential " + credential.UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");

        ic.Protection.Save(credential, parameters);

        Credential = credential;
    }
}
