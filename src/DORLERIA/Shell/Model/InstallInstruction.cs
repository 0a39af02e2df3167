/*
 * Implements an install command whose only accepted target is "libdb": Parse collects non-option
 * tokens as targets, and ExecuteAsync handles them in order. For libdb it awaits the library
 * installer's status and prints the version, installation directory and file name, or a
 * not-available line when no version is reported.
 */
namespace DORLERIA.Shell.Model
{
    using DORLERIA.Shell.Attributes;
    using DORLERIA.Shell.Abstract;

    using Common;

    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Text;

    using SQL2DB;

    [CommandName("install")]
    public class InstallInstruction : InstructionModelAsync
    {

        public List<string> Targets
        {
            get;
        }

        public InstallInstruction()
        {
            Targets = new List<string>();

        }

        public static InstallInstruction Parse(IEnumerable<string> tokens)
        {
            var model = new InstallInstruction();

            foreach (var token in tokens)
            {
                // Every option is rejected; this command takes no flags.
                if (token.StartsWith("-"))
                {
                    throw new ArgumentException($"E4644-04: option {token.Quote()} was not supported.");
                }
                else
                {
                    model.Targets.Add(token);
                }
            }

            return model;
        }

        public override async Task ExecuteAsync(IInstructionContext ic) 
        {

            foreach (var target in Targets)
            {
                // Targets run one after another, so in "install libdb other" libdb is handled
                // before "other" throws.
                switch (target)
                {
                    case "libdb":
                        await InstallDatabaseLibrary(ic);
                        break;

                    default:
                        throw new ArgumentException($"E4644-06: installation target {target.Quote()} not supported.");
                }
            }
        }

        private async Task InstallDatabaseLibrary(IInstructionContext ic)
        {
            var buffer = new StringBuilder();
            var libstatus = await LibraryInstaller.Status;

            // A null Version is the only test for an unavailable library; the other status fields
            // are not checked.
            if (null != libstatus.Version)
            {
                // Labels are left-aligned in 30 columns; Version.ToString(4) needs all four
                // version components to be defined.
                buffer.AppendFormat("  · {0,-30} : {1}", "Version", libstatus.Version.ToString(4)); buffer.AppendLine();
                buffer.AppendFormat("  · {0,-30} : {1}", "InstallationDirectory", libstatus.InstallationDirectory); buffer.AppendLine();
                buffer.AppendFormat("  · {0,-30} : {1}", "FileName", libstatus.FileName); buffer.AppendLine();

                ic.Print("D4464-05: database library (libdb) status:\n" + buffer?.ToString(), LogSeverity.unspecified);
            }
            else
            {
                ic.Print("W4464-07: database library (libdb) status: not available", LogSeverity.unspecified);
            }

        }


    }

}
