/*
 * Implements the "sql" shell command. Parse turns tokens into a target collection path, an
 * optional script path and free-text command words. Execute opens the collection and requires its
 * namespace IO to expose a database. It takes the SQL from either the script file or the joined
 * command words through GetCommandText, then prints a trace line followed by the formatted command
 * results. Without a -c option the collection path stays at "@", set by the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DORLERIA.Database;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Common.Data;
using SQL2DB.Client;

namespace DORLERIA.Shell.Model;

[CommandName("sql")]
internal class SQLInstruction : InstructionModel
{
    /// <summary>
    /// Holds the words that no option consumed, joined with single spaces. It is null when there
    /// were none, which GetCommandText treats as having no inline SQL.
    /// </summary>
    public string? CommandText { get; set; }

    public PathSpecModel Path { get; set; }

    /// <summary>
    /// Set by -f or -lf. When it is non-null, CommandText must be null or GetCommandText throws.
    /// </summary>
    public PathSpecModel? ScriptPath { get; set; }

    /// <summary>
    /// Walks the tokens with a small state machine. Mode 0 reads options or plain words, mode 1
    /// takes the next token as the script path, and mode 2 takes the next token as the collection
    /// path. For example, "-c db -f q.sql" sets Path to db and ScriptPath to q.sql, while "select
    /// 1" yields CommandText "select 1". A trailing option without its value leaves the field
    /// unchanged.
    /// </summary>
    public static SQLInstruction Parse(IEnumerable<string> tokens)
    {
        var mode = 0;

        var instruction = new SQLInstruction();

        var arguments = new List<string>();

        // Set by -l or -lf and applied to the next path token that is read.
        bool followLinks = false;

        foreach (var token in tokens) {
            switch (mode) {
                case 0: /* Expecting: option or argument. */
                {
                    switch (token) {
                        case "-c": {
                            mode = 2;
                            break;
                        }

                        case "-f": {
                            mode = 1;
                            break;
                        }

                        case "-lf": {
                            mode = 1;
                            followLinks = true;
                            break;
                        }

                        case "-l": {
                            followLinks = true;
                            break;
                        }

                        // Unrecognised tokens, including ones that start with a dash, become part
                        // of the command text.
                        default: {
                            arguments.Add(token);
                            break;
                        }
                    }
                    break;
                }

                case 1: /* Exactly: file name. */
                {
                    instruction.ScriptPath = new(token, followLinks);
                    // Cleared after use, so the flag applies only to this script path.
                    followLinks = false;
                    mode = 0;
                    break;
                }

                case 2: /* Exactly: collection path. */
                {
                    instruction.Path = new(token, followLinks);
                    mode = 0;
                    break;
                }

                default: {
                    break;
                }
            }
        }

        instruction.CommandText = arguments.Any() ? arguments.ToSeparatorList(" ") : null;

        return instruction;
    }

    public SQLInstruction()
    {
        // Defaults to the "@" collection, the same name StatusInstruction opens as the workspace
        // inventory.
        Path = new("@", false);
    }

    public override void Execute(IInstructionContext ic)
    {
        // A null result from OpenCollection is reported as a missing collection.
        var collection = ic.Collections.OpenCollection(Path.Segments, false);

        if (collection == null) {
            throw new FileNotFoundException("E4582-08: collection not found.");
        }

        // A collection whose IO does not offer a database only produces a warning, and the command
        // ends without running anything.
        if (collection.FS.IO is not INamespaceWithDatabase io) {
            Warning(true, "W4350-17: collection " + Path.PathString.Quote() + " does not support SQL.");
            return;
        }

        using var dbx = new DbCommandContext(io.GetConnection(), true);

        (var commandText, var traceName) = GetCommandText(ic);

        dbx.PrepareSQL(commandText);

        var printer = new DataResultTextPrinter();

        var text = new System.Text.StringBuilder();

        // Formats the results of the prepared command into the buffer. The buffer is printed only
        // after the trace line.
        printer.CommandResultsToString(text, dbx.Command);

        ic.Print("-- " + traceName);

        ic.Print(text.ToString());
    }

    /// <summary>
    /// Chooses where the SQL comes from. A script file wins but may not be combined with command
    /// words, inline text is used as it is, and having neither is an error. The trace name is the
    /// script path, or the SQL text itself for inline SQL.
    /// </summary>
    private (string commandText, string traceName) GetCommandText(IInstructionContext ic)
    {
        string commandText;
        string traceName;

        if (ScriptPath != null) {
            if (CommandText != null) {
                throw new ArgumentException("E4968-10: cannot use both command text and file.");
            }

            // The whole file is read into memory, and the reader is disposed when this branch
            // ends.
            using var sr = new StreamReader(ic.OpenFile(ScriptPath, FileMode.Open, FileAccess.Read));

            commandText = sr.ReadToEnd();
            traceName = ScriptPath.PathString;
        }
        else if (CommandText != null) {
            commandText = CommandText;
            traceName = CommandText;
        }
        else {
            throw new ArgumentException("E4968-09: command text was not specified.");
        }

        return (commandText, traceName);
    }
}
