/*
 * Reports a statistics event as a log highlight with a stack trace, but only while class trace is
 * enabled for DORLERIAStatisticsCollector.
 */
using System;
using Common;

namespace DORLERIA.Diagnostics;

public static class DORLERIAStatisticsCollector
{
    //-------------------------------------------------------------------------

    public static bool Verbose
    {
        get
        {
            return ClassTrace.IsTraceEnabled(typeof(DORLERIAStatisticsCollector));
        }
    }

    //-------------------------------------------------------------------------

    public static void ReportEvent(Type origin,
                string eventid, string? subject,
                Exception? error = null)
    {
        if (Verbose)
        {
            // With eventid "x" the header reads "P5003-22: statistics event [x] reported."; a
            // non-null subject "s" inserts " subject s" before " reported.".
            Log.CreateHighlight()
                .WithHeader("P5003-22: statistics event [" + eventid + "]" +
                    (subject != null ? " subject " + subject : "") + " reported.")
                .WithStackTrace()
                .Submit();
        }
    }
}
