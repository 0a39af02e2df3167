/*
 * Rewrites the Windows HOSTS file so that it holds one marked block of host-to-address lines.
 * UpdateSection copies the existing file line by line into a temporary file, puts the generated
 * block in place of any existing block, and appends the block if none was found. It then swaps the
 * temporary file in and keeps the previous file as a backup. WriteSection emits the marker lines
 * and the entries, and the section name it uses is fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using Common;

namespace Communication.Client.DNS;

/// <summary>
/// Writes and maintains a HOSTS file section.
/// </summary>
public class HostsFileManipulator
{
    /// <summary>
    /// Name of the section in HOSTS file.
    /// </summary>
    public string SectionName { get; }

    /// <summary>
    /// Section name defaults to "QUASADEX" when none is given; it forms the "# &lt;name&gt; BEGIN" and
    /// "# &lt;name&gt; END" marker lines.
    /// </summary>
    public HostsFileManipulator(
        string?sectionname = null)
    {
        SectionName = sectionname ?? "QUASADEX";
    }

    public void UpdateSection(
        IReadOnlyDictionary<string, IPAddress?> hosts)
    {
        bool
            configured = false,
            completed = false;

        // Builds the path from the Windows system folder, so the HOSTS location follows the usual
        // Windows layout under system32\drivers\etc.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "system32", "drivers", "etc");

        var hostsname = Path.Combine(folder, "hosts");
        var updatename = Path.Combine(folder, "__hosts.update");
        var backup = Path.Combine(folder, "hosts.bak");
        
        string? line;

        using (var reader = new StreamReader(hostsname))
        using (var writer = new StreamWriter(updatename))
        {
            while ((line = reader.ReadLine()) != null)
            {
                // Only comment lines can be markers, and the match is a prefix test, so a line
                // such as "# QUASADEX BEGIN extra" also counts as a marker.
                if (line.StartsWith("#"))
                {
                    if (!configured && line.StartsWith("# " + SectionName + " BEGIN"))
                    {
                        // A second BEGIN after one block was already replaced means the file has
                        // two blocks, and the update stops before anything is swapped in.
                        if (completed)
                        {
                            throw new InvalidOperationException("E2409-14: hosts file section malformed.");
                        }

                        configured = true;
                        completed  = true;
                        WriteSection(writer, hosts);
                    }
                    else if (configured && line.StartsWith("# " + SectionName + " END"))
                    {
                        // Lines inside the old block, both comments and entries, are dropped
                        // because the fresh entries were already written at BEGIN.
                        configured = false;
                    }
                    else if (!configured)
                    {
                        writer.WriteLine(line);
                    }
                }
                else if (!configured)
                {
                    writer.WriteLine(line);
                }
            }

            // No block was found, so the new block goes at the end of the copied content.
            if (!completed)
            {
                WriteSection(writer, hosts);
            }
        }
        
        // File.Replace needs the backup name to be free, so the old backup is removed first;
        // File.Delete does not throw when the file is absent.
        File.Delete(backup);
        // Moves the temporary file over the HOSTS file and moves the previous HOSTS content to
        // hosts.bak in one call.
        File.Replace(updatename, hostsname, backup);

        Log.CreateDebug()
            .WithHeader("M2437-11: NTV network configuration HOSTS file updated {0} item(s).", hosts.Count)
            .WithData(hosts.Select(e => e.Key + " " + e.Value?.ToString()).ToSeparatorList("\n"))
            .Submit();
    }

    private void WriteSection(
        StreamWriter writer,
        IReadOnlyDictionary<string, IPAddress?> hosts)
    {
        writer.WriteLine("# " + SectionName + " BEGIN");

        foreach (var host in hosts)
        {
            writer.WriteLine(host.Value?.ToString() + " " + host.Key);
        }

        writer.WriteLine("# " + SectionName + " END");
    }
}
