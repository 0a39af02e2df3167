/*
 * Reads and writes a line-based mount table. Load trims each line, skips blank ones, passes lines
 * starting with "#" to the table as comments, and parses the rest into records. Save writes the
 * table's Lines back out. A record line starts with a mount path and a collection URI, followed by
 * any number of "-r <repository>" options and "-u <user>" options. EncodeRecord builds that form
 * from a record, and ParseRecord reads it back. A malformed line is logged as a warning and
 * dropped, so one bad line does not fail the whole load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DORLERIA.Collections.Data;
using Common;

namespace DORLERIA.Collections;

public class MountTableSerializer
{
    public MountTable Load(Stream content)
    {
        string line;
        MountTable table = new MountTable();

        // The reader detects a byte order mark and leaves the caller's stream open when it is
        // disposed.
        using var reader = new StreamReader(content, Encoding.UTF8, true, 4096, true);

        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (0 < line.Length)
            {
                if (line.StartsWith("#"))
                {
                    table.LoadComment(line);
                }
                else
                {
                    var record = ParseRecord(line);
                    // A null record means the line failed to parse and was already logged, so it
                    // is not loaded.
                    if (record != null)
                    {
                        table.LoadRecord(record);
                    }
                }
            }
        }

        return table;
    }

    public void Save(MountTable table, Stream content)
    {
        // leaveOpen is true, so disposing the writer flushes it without closing the caller's
        // stream.
        using (var writer = new StreamWriter(content, Encoding.UTF8, 4096, true))
        {
            foreach (var line in table.Lines)
            {
                writer.WriteLine(line);
            }
        }
    }

    public static string EncodeRecord(MountTableRecord record)
    {
        // The mount path is validated and may be quoted, but the collection URI is appended as is.
        string line = 
            QuoteIfNecessary(MountTable.ValidateMountPath(record.MountPath)) +
            " " +
            record.CollectionURI;

        if (record.UserName != null)
        {
            line += " -u " + QuoteIfNecessary(record.UserName);
        }

        IEnumerable<string> repositories = record.Repositories;
        if (repositories != null)
        {
            line +=
                " " +
                repositories.Select(u => "-r " + QuoteIfNecessary(u)).ToSeparatorList(" ");
        }

        return line;
    }

    private static string QuoteIfNecessary(string argument)
    {
        // Only a space triggers quoting, so other whitespace or quote characters pass through
        // unchanged.
        if (!argument.Contains(' '))
        {
            return argument;
        }

        return argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate);
    }

    private MountTableRecord? ParseRecord(string line)
    {
        MountTableRecord? record = null;

        try
        {
            var segments = new CommandTokenizer().Split(line);

            record = new MountTableRecord();
            // With fewer than two tokens, MountPath or CollectionURI is left null, and nothing
            // here rejects that.
            record.MountPath = segments.FirstOrDefault();
            record.CollectionURI = segments.Skip(1).FirstOrDefault();

            // State 1 expects a flag, state 2 expects a repository and state 3 expects a user
            // name. For "/m uri -r x -u bob", the tokens from index 2 go 1→2 on "-r", add "x", go
            // 1→3 on "-u", then set "bob". A trailing flag with no value ends the loop and the
            // record is kept.
            int state = 1;

            for (int index = 2; index < segments.Length; index++)
            {
                var segment = segments[index];

                switch (state)
                {
                    case 1:
                        switch (segment)
                        {
                            case "-r":
                                state = 2;
                                break;
                            case "-u":
                                state = 3;
                                break;
                            default:
                                // An unknown flag throws here, and the catch below turns it into a
                                // logged, discarded line.
                                throw new ArgumentException(
                                    $"E4372-16: DORLERIA mount record argument {segment.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                        }
                        break;
                    case 2:
                        record.Repositories ??= new List<string>();
                        record.Repositories.Add(segment);
                        state = 1;
                        break;
                    case 3:
                        record.UserName = segment;
                        state = 1;
                        break;
                }
            }
        }
        catch (Exception error)
        {
            Log
                .CreateWarning()
                .WithHeader($"W4372-15: DORLERIA mount table parsing error ignored: {error.Message}")
                .WithExceptionData(error)
                .Submit();
            // Tokenizer failures land here too, so any exception yields null rather than a partial
            // record.
            record = null;
        }

        return record;
    }
}
