/*
 * Implements the "user-create" command, which creates a credential for a common name. Parse maps
 * options and positional words to properties. Execute validates the name, makes sure a password
 * exists, packs all settings into CredentialParameters and hands them to the context's protection
 * service, keeping the returned status. When no password was given and no store is used, an
 * interactive shell prompts twice until both entries match; a non-interactive one throws.
 */
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Validation;
using Common;
using Security;
using Security.Interfaces.Passwords;

namespace DORLERIA.Shell.Model;

[CommandName("user-create")]
public class UserCreateInstruction : InstructionModel
{
    public string? Algorithm { get; set; }

    public string CommonName { get; set; }

    public List<string> ExtendedKeyUsage { get; private set; }

    /// <summary>
    /// Set by -b, and stays 0 when -b is absent.
    /// </summary>
    public int NumberOfBits { get; set; }

    public bool OverwriteExisting { get; set; }

    /// <summary>
    /// Null until set by -p, -p-, --no-password or the second positional word. Execute may still
    /// fill it by prompting.
    /// </summary>
    public IPasswordHandle Password { get; set; }

    public IRepositoryLocator? Repository { get; set; }

    public string? SecurityDirectory { get; set; }

    public SecurityStatusResult Status { get; private set; }

    public bool UseMachineStore { get; set; }

    /// <summary>
    /// Set by -s, and also by -ms. When it is true, a missing password does not trigger a prompt.
    /// </summary>
    public bool UseStore { get; set; }

    /// <summary>
    /// Mode 1 reads options and positional words. Modes 2 to 7 each take the next token as the
    /// value of -b, -m, -r, -u, -c or -p, then return to mode 1. The first positional word is the
    /// common name and the second is the password, so "alice secret" sets both, while a third word
    /// throws. -b requires an integer: "-b 4096" sets NumberOfBits to 4096, but "-b big" throws.
    /// </summary>
    public static UserCreateInstruction Parse(IEnumerable<string> tokens)
    {
        var mode = 1;

        var instruction = new UserCreateInstruction();

        foreach (var token in tokens) {
            if (mode == 1) {
                if (token.StartsWith("-")) {
                    switch (token) {
                        case "-s": {
                            instruction.UseStore = true;
                            break;
                        }

                        case "-ms": {
                            instruction.UseMachineStore = true;
                            instruction.UseStore = true;
                            break;
                        }

                        case "-m": {
                            mode = 3;
                            break;
                        }

                        case "-b": {
                            mode = 2;
                            break;
                        }

                        case "-r": {
                            mode = 4;
                            break;
                        }

                        case "-u": {
                            mode = 5;
                            break;
                        }

                        case "-c": {
                            mode = 6;
                            break;
                        }

                        case "-p": {
                            mode = 7;
                            break;
                        }

                        case "-p-":
                        case "--no-password": {
                            // An explicit empty password. It is non-null, so Execute does not
                            // prompt.
                            instruction.Password = PasswordFactory.FromPlainText(string.Empty);
                            break;
                        }

                        case "-ox": {
                            instruction.OverwriteExisting = true;
                            break;
                        }

                        default: {
                            throw new ArgumentException("E4504-10: option " + token.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " unsupported.");
                        }
                    }
                }
                else {
                    if (instruction.CommonName == null) {
                        instruction.CommonName = token;
                    }
                    else if (instruction.Password == null) {
                        instruction.Password = PasswordFactory.FromPlainText(token);
                    }
                    else {
                        throw new ArgumentException("E4518-01: parameter [CommonName] was already specified.");
                    }
                }
            }
            else if (mode == 2) {
                if (int.TryParse(token, out var number)) {
                    instruction.NumberOfBits = number;
                }
                else {
                    throw new ArgumentException("E4518-04: number of bits must be integral.");
                }
                mode = 1;
            }
            else if (mode == 3) {
                instruction.Algorithm = token;
                mode = 1;
            }
            else if (mode == 4) {
                instruction.Repository = InstructionModelAsync.RM.GetRepositoryLocator(token);
                mode = 1;
            }
            else if (mode == 5) {
                // -u may repeat, and each value is appended.
                instruction.ExtendedKeyUsage.Add(token);
                mode = 1;
            }
            else if (mode == 6) {
                instruction.SecurityDirectory = token;
                mode = 1;
            }
            else if (mode == 7) {
                instruction.Password = PasswordFactory.FromPlainText(token);
                mode = 1;
            }
        }

        return instruction;
    }

    public UserCreateInstruction()
    {
        // Created here so that -u values can be appended during parsing.
        ExtendedKeyUsage = new List<string>();
    }

    public override void Execute(IInstructionContext ic)
    {
        // Empty, whitespace-only or malformed names are rejected before anything else happens.
        var name = CheckCommonName(CommonName);

        CheckPasswordSpecified(ic);

        var parameters = new CredentialParameters {
            Name = name,
            SecurityDirectory = SecurityDirectory,
            OverwriteExisting = OverwriteExisting,
            Password = Password,
            Algorithm = Algorithm,
            NumberOfBits = NumberOfBits,
            UseStore = UseStore,
            UseMachineStore = UseMachineStore,
            RepositoryURI = Repository?.Location,
            ExtendedKeyUsage = ExtendedKeyUsage.ToArray()
        };

        Trace(Verbose, "M4831-11: user " + CommonName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " creating ...", parameters.ToDebugString());

        // The returned status is kept on the instruction and traced after the success message.
        Status = ic.Protection.CreateCredential(parameters);

        ic.Print("M4830-10: user " + CommonName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " created.");

        Trace(Verbose, "M4831-12: user " + CommonName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " created:", Status.ToDebugString());
    }

    private string CheckCommonName(string argument)
    {
        // IsNullOrWhiteSpace also catches a null name, so parsing without a positional word ends
        // here.
        if (string.IsNullOrWhiteSpace(argument)) {
            throw new ArgumentException("E4525-15: username required.");
        }

        if (!UserNameValidator.IsValidCommonName(argument)) {
            throw new ArgumentException("E4525-16: username malformed.");
        }

        return argument;
    }

    private void CheckPasswordSpecified(IInstructionContext ic)
    {
        // Prompting is skipped whenever a store is used, even when no password is set.
        if (Password == null && !UseStore) {
            if (!ic.IsInteractiveShell) {
                throw new NotSupportedException("E4831-14: credential password required.");
            }

            // Loops until the two entries are equal, warning after each mismatch. There is no
            // limit on retries.
            while (true) {
                var passphrase = ic.ReadPasswordFromConsole("? choose password:");

                var passphraseSecond = ic.ReadPasswordFromConsole("? repeat password:");

                if (passphrase == passphraseSecond) {
                    Password = PasswordFactory.FromPlainText(passphrase);
                    break;
                }

                Warning(true, "M4525-14: password confirmation mismatch; please repeat.");
            }
        }
    }
}
