/*
 * Writes a node's routing vector to a text file named after its network name, then later compares
 * the live vector with that file and logs a warning when they differ. Capture has to run before
 * Check for the comparison to be meaningful. Both methods go through RoutingToString, so the two
 * sides are always formatted the same way.
 */
using System;
using System.IO;
using System.Linq;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Messages;

using Common;

namespace BRIVOTEC.Consensus.Diagnostics;

internal static class RoutingVectorDebugMonitor
{
    public static void Capture(IConsensusNode node)
    {
        File.WriteAllText(GetFileName(node), RoutingToString(node.Routing));
    }

    public static void Check(IConsensusNode node)
    {
        string rfile = RoutingFromFile(node);
        string rdata = RoutingToString(node.Routing);
        if (rfile != rdata)
        {
            Log.CreateWarning().WithHeader($"R5211-05: CUBE node {node.Address?.ToString()} CRT check failed!").WithData(rfile, rdata).Submit();
        }
    }

    private static string RoutingFromFile(IConsensusNode node)
    {
        string fname = GetFileName(node);
        if (!File.Exists(fname))
        {
            // If nothing was captured yet, the live vector is compared against this placeholder
            // text, which always differs and so triggers the warning.
            return "(empty)";
        }
        return File.ReadAllText(fname);
    }

    private static string GetFileName(IConsensusNode node)
    {
        return node.Address.NetworkName + ".crv.txt";
    }

    private static string RoutingToString(RoutingVector r)
    {
        // The text is the version, a colon, then the weights joined by single spaces. For example,
        // weights 4, 0 and 7 render as "4 0 7" after the colon.
        return r.Version.ToString() + ":" + string.Join(" ", r.Weights);
    }
}
