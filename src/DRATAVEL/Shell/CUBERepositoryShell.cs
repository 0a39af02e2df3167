/*
 * Runs the interactive command loop of a running repository host. CommandTokenizer splits each
 * console line into words; the first word, lower-cased, picks the command, and the rest are its
 * arguments. All output except the prompt goes to the Log as information or error entries. A
 * command that throws is logged, and the loop keeps reading.
 */
using System;
using System.Linq;
using Common;

namespace DRATAVEL.Shell
{
    /// <summary>
    /// Represents the interactive console of a running CUBE repository host (cuho run -i).
    /// </summary>
    /// <remarks>
    /// Reads commands from the console until "exit", "quit" or the end of input; the host stops its
    /// servers when this returns.
    /// </remarks>
    class CUBERepositoryShell
    {
        /// <summary>
        /// The host whose names, folders, parameters and server location the status and config
        /// commands print, and whose tracing the trace command switches on.
        /// </summary>
        DRATAVELHostProgram Host { get; }


        public CUBERepositoryShell(DRATAVELHostProgram host)
        {
            Host = host;
        }


        void Print(string message)
        {
            Log.CreateInformation().
                WithHeader(message).
                Submit();
        }


        public void Run()
        {
            Print("M4985-25: CUBE repository host " + Host.RepositoryName.Quote() + " shell, 'help' lists the commands.");

            var tokenizer = new CommandTokenizer();
            while (true)
            {
                Console.Write(Host.ServiceName + "> ");
                string line = Console.ReadLine();
                // ReadLine gives null once standard input is closed or redirected input is used
                // up, which ends the loop just as exit does.
                if (line is null)
                {
                    break;
                }

                string[] arguments = tokenizer.Split(line);
                // A line that splits into no words just shows the prompt again.
                if (arguments.Length == 0)
                {
                    continue;
                }

                try
                {
                    // Only the command word is lower-cased, so "STATUS" works while trace tags
                    // keep their case; a false return stops the loop.
                    if (!RunCommand(arguments[0].ToLower(), arguments.Skip(1).ToArray()))
                    {
                        break;
                    }
                }
                catch (Exception error)
                {
                    // Any exception from a command, including one from EnableTrace, is logged with
                    // the command word, and the shell keeps reading.
                    Log.CreateError().
                        WithHeader("E4985-27: command " + arguments[0].Quote() + " failed: " + error.Message).
                        Submit();
                }
            }
        }


        bool RunCommand(string command, string[] arguments)
        {
            switch (command)
            {
                case "exit":
                case "quit":
                    // These are the only commands that return false, which makes Run stop.
                    return false;

                case "help":
                    Print("M4985-26: commands:\n" +
                        " status       repository, service, folders and server location\n" +
                        " config       effective parameters\n" +
                        " trace TAG    enable tracing (http, server, libdb, cube, sql, validation, backup, storage, network)\n" +
                        " exit, quit   stop the host");
                break;

                case "status":
                    Print("M4985-26: repository host status:\n" + ObjectDebugFormatter.ToDebugString(new
                    {
                        Host.RepositoryName,
                        Host.ServiceName,
                        Host.WorkingDirectory,
                        Host.DataDirectory,
                        Host.DataSource,
                        Host.CatalogName,
                        Host.BackupFileName,
                        Host.ServerHttp.Location,
                    }));
                break;

                case "config":
                    Print("M4985-26: effective parameters:\n" + ObjectDebugFormatter.ToDebugString(Host.EffectiveParameters));
                break;

                case "trace":
                    // Each tag is enabled in order. With no tags nothing happens, and a tag that
                    // throws leaves the later ones unapplied.
                    foreach (string tag in arguments)
                    {
                        Host.EnableTrace(tag);
                    }
                break;

                default:
                    // An unknown word is logged as an error but still returns true, so a typo
                    // never ends the shell.
                    Log.CreateError().
                        WithHeader("E4985-28: command " + command.Quote() + " was not supported.").
                        Submit();
                break;
            }
            return true;
        }
    }
}
