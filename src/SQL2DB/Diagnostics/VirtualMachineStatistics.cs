/*
 * Collects per-command timing. A VdbCallReport starts a stopwatch when it is created and stops it
 * in Completed. The single collector folds each report into a running call count and average
 * duration, keyed by procedure name, and all non-procedure command text shares one key. A lock
 * serializes access to the entry table, and Entries returns a copied list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;

namespace SQL2DB.Diagnostics;

/// <summary>
/// Complete.
/// </summary>
class VdbCallReport
{
    public CommandType CommandType { get; }

    public string CommandText { get; }

    public Exception Error { get; private set; }

    public Stopwatch Watch { get; }

    public VdbCallReport(CommandType type, string text)
    {
        CommandType = type;
        CommandText = text;
        // Timing begins at construction, so a report should be created right before the call it
        // measures.
        Watch = Stopwatch.StartNew();
    }

    public void Completed(Exception error)
    {
        Watch.Stop();
        Error = error;
    }
}

/// <summary>
/// Complete.
/// </summary>
public class VdbCallStatisticsEntry
{
    public string ProcedureName;
    public int CallCount;
    public double AverageDuration;
}

/// <summary>
/// Complete.
/// </summary>
public class VdbStatisticsCollector
{
    public static VdbStatisticsCollector Instance
    {
        get { return _instance.Value; }
    }

    public IEnumerable<VdbCallStatisticsEntry> Entries
    {
        get
        {
            lock (_entries)
            {
                // The list is copied under the lock so callers can enumerate it while calls are
                // still being reported; the entry objects themselves are shared and can still
                // change.
                return _entries.Values.ToList();
            }
        }
    }

    private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

    private class Entry : VdbCallStatisticsEntry
    {
    }

    private VdbStatisticsCollector()
    {
    }

    internal void ReportCall(VdbCallReport report)
    {
        Entry entry;
        var duration = report.Watch.Elapsed.TotalSeconds;
        // Stored procedures are keyed by their name, and every other command type falls into one
        // shared bucket.
        var key = report.CommandType == CommandType.StoredProcedure ? report.CommandText : "(sql-command-text)";
        lock (_entries)
        {
            if (!_entries.TryGetValue(key, out entry))
            {
                entry = new Entry();
                entry.ProcedureName = key;
                _entries.Add(key, entry);
            }
            // Incremental mean: with 2 earlier calls averaging 0.5 s and a new 0.8 s call, the
            // result is (2*0.5+0.8)/3 = 0.6 s. The count is raised afterwards because the formula
            // needs the old count.
            entry.AverageDuration = ((entry.CallCount * entry.AverageDuration) + duration) / (entry.CallCount + 1);
            entry.CallCount += 1;
        }
    }

    /// <summary>
    /// Lazy builds the single instance on first use and, in its default mode, only once across
    /// threads.
    /// </summary>
    private static readonly Lazy<VdbStatisticsCollector> _instance = new Lazy<VdbStatisticsCollector>(() => new VdbStatisticsCollector());
}
