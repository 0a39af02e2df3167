/*
 * Opens an embedded resource by matching the end of its manifest name. The resolved full name is
 * cached per assembly and suffix in a shared dictionary under a lock, so later calls skip the scan
 * of resource names.
 */
namespace Common;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;

public static class RuntimeAssemblyExtensions
{
    static private readonly object _lockobj = new();
    static private readonly Dictionary<string, string> _map = new();

    public static Stream GetResourceStream(this Assembly assembly, string suffix)
    {
        _ = (null == assembly ? throw new ArgumentException("E2416-08: assembly argument required.") : 0);

        var key = assembly.FullName + ":" + suffix;
        string? endmatch;
        lock (_lockobj)
        {
            if (!_map.TryGetValue(key, out endmatch))
            {
                // A name matches when it equals the suffix or ends with it after a dot. Suffix
                // "data.json" matches "App.Res.data.json" but not "App.Resdata.json".
                var candidates = assembly.GetManifestResourceNames().Where(r => MatchSuffix(r, suffix));
                if (!candidates.Any())
                {
                    throw new FileNotFoundException("E2046-02: embedded resource " + suffix.Quote() + " was not found in assembly [" + assembly + "].");
                }

                // More than one match throws with the candidate list. Nothing is cached on
                // failure, so each later call scans again.
                if (1 < candidates.Count())
                {
                    throw new FileNotFoundException("E2046-01: embedded resource name " + suffix.Quote() + " is ambigous, could be one of:\n" + candidates.Select(e => "- " + e).ToSeparatorList("\n"));
                }

                endmatch = candidates.First();
                _map[key] = endmatch;
            }            
        }
        // The stream is opened outside the lock, and each call gets its own stream.
        return assembly.GetManifestResourceStream(endmatch);
    }

    private static bool MatchSuffix(string r, string suffix) => suffix.Equals(r) || r.EndsWith("." + suffix);
}
