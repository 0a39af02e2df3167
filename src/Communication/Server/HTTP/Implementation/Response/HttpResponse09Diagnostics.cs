/*
 * Logs the response header as it is built for sending, unless the context disables tracing. With
 * header or IO tracing on, it logs the status line, and adds the full header text only when header
 * tracing is on. With only the summary flag on, it logs one line per request. If no request is
 * available, it logs a warning instead.
 */
using System;
using System.Collections.Concurrent;
using Common;
using Communication.Diagnostics;

namespace Communication.Server.HTTP.Implementation.Response {
    /// <summary>
    /// handle diagnostics about HTTP responses
    /// </summary>
    public abstract class HttpResponse09Diagnostics : HttpResponse05Output {
        /// <summary>
        /// handle header being cached
        /// </summary>
        protected override void TraceHeader(string header) {
            if (!Context.DisableTrace) {
                if (ShowHeaders || ShowIO) {
                    var x = Log.CreateDebug().WithHeader("M4645-15: [{0,5}] {1}",Context.ID, Status);
                    if (ShowHeaders)  x.AddData(header);
                    x.Submit();
                } else if (ShowSummary) {
                    var r = Request;
                    ILogMessageTemplate x;
                    if (r != null) {
                        // The summary shows the context ID, status code, method, remote address,
                        // client application and version (blank when UAQ is null), elapsed seconds
                        // to three decimals, and file path.
                        x = Log.CreateDebug().WithHeader(
                            "[{0,5}] {1} {2,-16} {3,16} {4,-30} {5,8} {6,12} {7}", 
                            Context.ID, StatusCode, r.HttpMethod, r.ServerVariables["REMOTE_ADDR"],  r.UAQ?.Application, r.UAQ?.Version, r.Duration.Elapsed.TotalSeconds.ToString("0.000"), r.FilePath
                        );
                    } else {
                        x = Log.CreateWarning().WithHeader("R3153-05: HTTP response request not available.");
                    }
                    x.Submit();
                }
            }
        }
    }

} // namespace Communication.Server.HTTP.Implementation.Response
